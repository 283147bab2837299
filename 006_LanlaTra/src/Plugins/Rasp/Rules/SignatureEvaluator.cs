using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.CommonConfig;

namespace LanlaTra.Plugins.Rasp.Rules
{
	/// <summary>
	/// This is an evaluator that uses patterns and keywords from the TS configuration
	/// in order to analyze a potential attack value
	/// </summary>
	public abstract class SignatureEvaluator
	{
		/// <summary>
		/// These impact levels are compared against searcher scores. A score at or above ImpactHigh
		/// marks a high-confidence match.
		/// </summary>
		public const int ImpactNone = 0;

		public const int ImpactLow = 1;

		public const int ImpactMedium = 2;

		public const int ImpactHigh = 3;

		public const int ImpactCritical = 4;

		/// <summary>
		/// This function is used to perform quick and inexpensive checks to
		/// ensure that the string looks like a potential injection. Many XSS payloads
		/// only contain 1 or 2 of these characters like <, >, (, etc.
		/// 
		/// This function can be overridden to fit other contexts, like SQLi payloads,
		/// Path Transversal strings, etc.
		/// </summary>
		/// <param name="value">Can be HTML, SQL, file names, anything</param>
		/// <returns>If this input has 1 or more chars that are exploitable</returns>
		protected abstract bool ContainsRequiredExploitCharacters(string value);

		private int _attackTheshold;

		private List<KeywordSearcher> _keywords;

		private List<PatternSearcher> _patterns;

		private List<CustomSearcher> _customSearchers;

		/// <summary>
		/// This should be overriden to return a property that is used to toggle
		/// whether or not the threshold should be used in the evaluation. E.g.,
		/// "rasp.sqli.threshold.disable"
		/// </summary>
		protected abstract string ThresholdDisabledProperty { get; }

		/// <summary>
		/// Whether evaluation stops early once the attack threshold is reached
		/// and a high confidence signature was matched.
		/// </summary>
		public bool BreakOnThreshold { get; set; }

		/// <summary>
		/// Custom searchers are code, so they get created directly by the plugin implementaiton
		/// </summary>
		/// <returns>A list of custom searchers that will run on string analysis.</returns>
		protected abstract List<CustomSearcher> BuildCustomSearchers();

		protected SignatureEvaluator(int threshold)
		{
			_attackTheshold = threshold;
		}

		/// <summary>
		/// Must run before Evaluate. It loads this rule's patterns and keywords from the shared
		/// searcher settings and compiles the pattern regexes.
		/// </summary>
		protected void Init(string ruleId)
		{
			var property = Config.Instance;
			// Early exit is on unless the subclass's threshold-disabled property is set to true.
			var breakOnThreshold = 
				!property.GetBoolValue(
					ThresholdDisabledProperty,
					null,
					null
				);
			this.BreakOnThreshold = breakOnThreshold;

			ProtectSearcherSettings settings = RaspManager.Instance.SearcherSettings;
			// TryGetValue can return true with a null list, so the null-coalescing on the next
			// line is still needed.
			if (settings?.Patterns?.TryGetValue(ruleId, out _patterns) != true)
			{
				_patterns = new List<PatternSearcher>();
			}
			_patterns = _patterns ?? new List<PatternSearcher>();
			SetRegexPattern(_patterns);
			Logging.LogVerbose(string.Format("Initializing {0} evaluator with {1} pattern searchers", ruleId, _patterns.Count));

			if (settings?.Keywords?.TryGetValue(ruleId, out _keywords) != true)
			{
				_keywords = new List<KeywordSearcher>();
			}
			_keywords = _keywords ?? new List<KeywordSearcher>();
			Logging.LogVerbose(string.Format("Initializing {0} evaluator with {1} keyword searchers", ruleId, _keywords.Count));

			_customSearchers = BuildCustomSearchers();
		}

		private static void SetRegexPattern(List<PatternSearcher> patterns)
		{
			foreach (var searcher in patterns)
			{
				var options = RegexOptions.Compiled | RegexOptions.Singleline;
				if (!searcher.IsCaseSensitive)
				{
					options |= RegexOptions.IgnoreCase;
				}
				// A searcher whose Pattern is invalid makes the Regex constructor throw, which
				// aborts Init.
				var regex = new Regex(searcher.Pattern, options);
				searcher.RegexPattern = regex;
			}
		}

		/// <summary>
		/// Analyzes a value to help determine if the value might be an exploit.
		/// </summary>
		/// <param name="value">The string value to evaluate. This could be SQL, an HTML injection, file name, path, anything.</param>
		/// <returns>A SignatureEvaluationResult that tells how many keyword, pattern, and custom searchers matched the input. Note that if the input value
		/// doesn't contain the required exploit characters, then an object with 0 matches will be returned.</returns>
		public SignatureEvaluationResult Evaluate(string value)
		{
			var result = new SignatureEvaluationResult();

			// This cheap character check runs first so that the keyword, pattern and custom passes
			// are skipped for ordinary input.
			result.HasRequiredExploitCharacters = ContainsRequiredExploitCharacters(value);
			if (!result.HasRequiredExploitCharacters)
			{
				//
				// If this input doesn't contain the required exploit characters (like <, >, ', or (),
				// then there can't possibly be an XSS attempt in this input. Because we check if the 
				// result is 0 to determine if this is an input that doesn't match any searcher, it looks 
				// weird that we return a new SignatureEvaluationResult(), but there are no values.
				//

				// No need to process this input any further: this particular input can't possibly be an attack.
				return result;
			}

			for (int i = 0; _keywords != null && i < _keywords.Count; i++)
			{
				var keyword = _keywords[i];
				string keywordWord = keyword.KeywordWord;

				// Both comparisons are ordinal. OrdinalIgnoreCase folds case without
				// culture-specific rules.
				bool contains = keyword.IsCaseSensitive ?
					value.IndexOf(keywordWord, StringComparison.Ordinal) >= 0 :
					value.IndexOf(keywordWord, StringComparison.OrdinalIgnoreCase) >= 0;
				if (!contains)
				{
					// Not a match
					continue;
				}
				result.AddKeywordFound(keyword);
				if ((int)keyword.Score >= SignatureEvaluator.ImpactHigh)
				{
					result.MatchedHighConfidenceSignature = true;
				}
				// Stopping early needs both conditions: the running total has reached the
				// threshold and at least one match scored ImpactHigh. For example, with threshold
				// 3, two low keywords scoring 1+2 do not stop the loop. The keyword pass checks
				// only KeywordTotal.
				if (BreakOnThreshold && result.KeywordTotal >= _attackTheshold && result.MatchedHighConfidenceSignature)
				{
					// No need to continue, we are confident this is an attack
					return result;
				}
			}

			for (int j = 0; _patterns != null && j < _patterns.Count; j++)
			{
				var pattern = _patterns[j];
				var regex = pattern.RegexPattern;
				if (!regex.IsMatch(value))
				{
					// Not a match
					continue;
				}

				result.AddPatternMatched(pattern);
				if ((int)pattern.Score >= SignatureEvaluator.ImpactHigh)
				{
					result.MatchedHighConfidenceSignature = true;
				}
				// The pattern pass adds PatternTotal to KeywordTotal. CustomSearcherTotal is still
				// zero here.
				if (BreakOnThreshold && result.KeywordTotal + result.PatternTotal >= _attackTheshold && result.MatchedHighConfidenceSignature)
				{
					// No need to continue, we are confident this is an attack
					return result;
				}
			}

			for (int k = 0; _customSearchers != null && k < _customSearchers.Count; k++)
			{
				var searcher = _customSearchers[k];
				int score = 0;
				try
				{
					// A custom searcher that throws is logged and treated as a score of 0, so one
					// failing searcher does not stop the evaluation.
					score = searcher.ImpactOf(value);
				}
				catch (Exception)
				{
					Logging.LogDebug("Problem invoking searcher " + searcher.Id + " on value " + value);
				}
				if (score <= 0)
				{
					// Not a match
					continue;
				}
				result.AddCustomSearcherMatched(searcher, score);
				if (score >= SignatureEvaluator.ImpactHigh)
				{
					result.MatchedHighConfidenceSignature = true;
				}
				if (BreakOnThreshold && result.TotalScore >= _attackTheshold && result.MatchedHighConfidenceSignature)
				{
					// No need to continue, we are confident this is an attack
					return result;
				}
			}

			return result;
		}

		/// <summary>
		/// This is kind of a hack to filter out patterns that are run in parallel. In essense,
		/// we are only allowing the patterns that do not overload the preload threads to run.
		/// </summary>
		/// <param name="ids">The ids of the patterns to keep</param>
		internal void RemoveAllPatternsExcept(List<string> ids)
		{
			// Keeps only patterns whose Id is in ids. ids.Contains is a linear scan, so the cost
			// is patterns times ids.
			List<PatternSearcher> patternsToKeep = new List<PatternSearcher>();
			foreach (PatternSearcher pattern in _patterns)
			{
				if (ids.Contains(pattern.Id))
				{
					patternsToKeep.Add(pattern);
				}
			}
			// The list is replaced rather than changed in place, so an Evaluate call already
			// running keeps looping over the old list.
			_patterns = patternsToKeep;
		}
	}
}
