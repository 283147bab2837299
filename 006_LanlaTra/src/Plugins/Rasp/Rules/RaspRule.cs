using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;
using LanlaTra.Sensors;
using System.Collections.Generic;
using LanlaTra.Sensors.Rasp;

namespace LanlaTra.Plugins.Rasp.Rules
{
	/// <summary>
	/// A rule-like object that has one input-aware event-handler
	/// </summary>
	public abstract class RaspRule : IInputAwareRaspRule
	{
		/// <summary>
		/// This is the same id as the one used in rule documentation, and as given by the Teamserver config
		/// </summary>
		public abstract string Id { get; }

		/// <summary>
		/// Determines whether this module is interested in the given input
		/// </summary>
		/// <param name="inputType">The type of input - parameter, cookie etc</param>
		/// <returns>True if this rule object wants to process this kind of input</returns>
		public abstract bool AppliesToInputType(UserInputType inputType);

		/// <summary>
		/// Evaluates the given input, producing a (possibly empty) list of attacks.
		/// Inputs will be analyzed against the *Request* traits - e.g.
		/// has newlines, has spaces etc. This works just like the Java
		/// agent.
		/// </summary>
		/// <param name="inputType">The type of input - parameter, cookie etc</param>
		/// <param name="inputName">The name of the input that is being evaluated</param>
		/// <param name="value">The value of the input</param>
		/// <param name="traits">The traits on this request, to help with any eval</param>
		/// <returns>An InputEvaluation object</returns>
		public abstract InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits);

		/// <summary>
		/// This is true if any bit of trait is set in traits. For a combined flag, one shared bit
		/// is enough.
		/// </summary>
		public static bool HasTrait(InputTraits traits, InputTraits trait)
		{
			return ((int)traits & (int)trait) > 0;
		}

		/// <summary>
		/// This is an event that will be raised at the beginning
		/// of a request
		/// </summary>
		public virtual void OnRequestStart(RequestContext request)
		{
		}

		/// <summary>
		/// This is an event that will be raised upon completing
		/// of a request
		/// </summary>
		public virtual void OnRequestEnd(RequestContext request, ResponseDefinition response)
		{
		}

		/// <summary>
		/// This can be override for any rule that requires a different
		/// threshold than 1 (default)
		/// </summary>
		public virtual int WorthWatchingThreshold
		{
			get
			{
				return 1;
			}
		}

		/// <summary>
		/// This can be override for any rule that requires a different
		/// threshold than 3 (default)
		/// </summary>
		public virtual int DefiniteAttackThreshold
		{
			get
			{
				return 3;
			}
		}

		/// <summary>
		/// Custom searchers are added with a score of 0 each, and their combined total is added
		/// once as a filter score. Pattern and keyword matches each carry their own score.
		/// </summary>
		protected static void AddFiltersToEval(SignatureEvaluationResult result, InputEvaluation eval)
		{
			List<CustomSearcher> list = result.CustomSearchersFound;
			if (list != null)
			{
				for (int i = 0; i < list.Count; i++)
				{
					CustomSearcher customSearcher = list[i];
					eval.AddFilterMatch(customSearcher.Id, 0);
				}
				eval.AddFilterScore(result.CustomSearcherTotal);
			}
			List<PatternSearcher> patternsMatched = result.PatternsMatched;
			if (patternsMatched != null)
			{
				for (int j = 0; j < patternsMatched.Count; j++)
				{
					PatternSearcher patternSearcher = patternsMatched[j];
					eval.AddFilterMatch(patternSearcher.Id, (int)patternSearcher.Score);
				}
			}
			List<KeywordSearcher> keywordsFound = result.KeywordsFound;
			if (keywordsFound != null)
			{
				for (int k = 0; k < keywordsFound.Count; k++)
				{
					KeywordSearcher keywordSearcher = keywordsFound[k];
					eval.AddFilterMatch(keywordSearcher.Id, (int)keywordSearcher.Score);
				}
			}
		}

		/// <summary>
		/// The loop stops early once all four flags are set, because no later character can change
		/// the result. An empty string gets AlphanumericOnly and AlphanumericAndSpacesOnly.
		/// </summary>
		public static InputTraits GetCommonTraits(string s)
		{
			bool hasNonAlphanumeric = false, hasSpaces = false, hasNewLines = false, hasOtherSpecialChars = false;
			for (var i = 0; i < s.Length; i++)
			{
				var c = s[i];
				var whitespace = char.IsWhiteSpace(c);
				var letterOrDigit = char.IsLetterOrDigit(c);
				hasSpaces |= whitespace;
				// char.IsLetterOrDigit accepts Unicode letters, so "héllo" counts as alphanumeric.
				hasNonAlphanumeric |= !letterOrDigit;
				hasNewLines |= c == '\n' || c == '\r';
				hasOtherSpecialChars |= !letterOrDigit && !whitespace;
				if (hasSpaces && hasNonAlphanumeric && hasNewLines && hasOtherSpecialChars)
				{
					break;
				}
			}
			var traits = InputTraits.None;
			if (!hasNonAlphanumeric)
			{
				traits |= InputTraits.AlphanumericOnly;
			}
			if (hasSpaces)
			{
				traits |= InputTraits.HasSpaces;
			}
			if (hasNewLines)
			{
				traits |= InputTraits.HasNewLines;
			}
			// Whitespace is not counted as special here. "a b" gets AlphanumericAndSpacesOnly but
			// not AlphanumericOnly.
			if (!hasOtherSpecialChars)
			{
				traits |= InputTraits.AlphanumericAndSpacesOnly;
			}
			return traits;
		}
	}
}
