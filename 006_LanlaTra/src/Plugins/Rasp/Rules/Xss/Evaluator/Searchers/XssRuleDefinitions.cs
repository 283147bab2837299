using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator.Searchers
{
	public class NoAlnumSearcher : CustomSearcher
	{
		private static List<string> SIGNATURES = new List<string>() { "+[]", "![]", "+!+" };
		private static string MARKER_BEGINNING = "[][(!";

		public NoAlnumSearcher() : base("CS-NOALNUM-1") { }

		public override int ImpactOf(string value)
		{
			int markerIndex = value.IndexOf(MARKER_BEGINNING);
			if (markerIndex != -1)
			{
				for (int i = 0; i < SIGNATURES.Count; i++)
				{
					// Signatures are searched only after the end of the first marker occurrence,
					// so "+[]" before "[][(!" alone does not count; any one signature there
					// returns exploited at once.
					int matchIndex = value.IndexOf(SIGNATURES[i], markerIndex + MARKER_BEGINNING.Length);
					if (matchIndex != -1)
					{
						return (int)CheckResultState.exploitedXSS;
					}
				}
			}
			return (int)CheckResultState.nothingDetected;
		}
	}

	public class RedefinedFunctionSearcher : CustomSearcher
	{
		private static char[] STATEMENT_TERMINATORS = new char[] { '\r', '\n', ';' };
		private static string[] DETECTION_FUNCTIONS = new string[] { "alert", "confirm", "prompt", "eval" };

		private Regex _pattern;

		public RedefinedFunctionSearcher() : base("CS-REDEF-1")
		{
			PatternBuilder builder = new PatternBuilder();
			_pattern = builder.JavascriptVariableIdentifiers()
				.SomeOrNoBlockCommentsAndSpaces()
				.MatchesOneOfThesePatterns(new string[] { "`.*`", @"\(.*\)" })
				.Build();
		}

		public override int ImpactOf(string value)
		{
			int totalImpact = (int)CheckResultState.nothingDetected;
			for (int f = 0; f < DETECTION_FUNCTIONS.Length; f++)
			{
				string function = DETECTION_FUNCTIONS[f];
				// Only the first occurrence of each function name is examined; a later occurrence
				// followed by a terminator is never checked.
				int functionEnd = value.IndexOf(function);
				if (functionEnd != -1)
				{
					functionEnd += function.Length;
					// Requiring a non-alphanumeric character after the name skips longer
					// identifiers such as "alerts", but not prefixed ones such as "myalert".
					if (functionEnd >= value.Length || !Char.IsLetterOrDigit(value[functionEnd]))
					{
						// we found evidence of potential redefinition, but we still need to make sure
						string afterFunction = value.Substring(functionEnd);
						int statementBoundaryIdx = GetIndexOfStatementTerminator(afterFunction);
						if (statementBoundaryIdx != -1)
						{
							// grab the text from the statement boundary onward
							string betweenFunctionAndBoundary = afterFunction.Substring(statementBoundaryIdx);

							// if it matches one of our patterns, we're positive
							if (_pattern.IsMatch(betweenFunctionAndBoundary))
							{
								return (int)CheckResultState.exploitedXSS;
							}

							// otherwise tag suspicious
							totalImpact = (int)CheckResultState.malformedInput;
						}
					}
				}
			}
			return totalImpact;
		}

		/// <summary>
		/// Returns the offset of the first terminator character, or -1 for empty input or when none
		/// occurs.
		/// </summary>
		private static int GetIndexOfStatementTerminator(string afterFunction)
		{
			// find out how soon they terminate the statement
			if (string.IsNullOrEmpty(afterFunction))
			{
				return -1;
			}
			for (int c = 0; c < afterFunction.Length; c++)
			{
				char currentChar = afterFunction[c];
				for (int i = 0; i < STATEMENT_TERMINATORS.Length; i++)
				{
					if (STATEMENT_TERMINATORS[i] == currentChar)
					{
						return c;
					}
				}
			}
			return -1;
		}
	}

	public class StyleUrlInjectionSearcher : CustomSearcher
	{
		private Regex _pattern;

		public StyleUrlInjectionSearcher() : base("CS-EVADE-STYLE")
		{
			// the (?:\s*) is a non-capturing group that matches 0 or more whitespace.
			// JS ignores spaces before parenthesis
			_pattern = new Regex(@"style\s*=.*((url(?:\s*)" +
				"(?:\\/\\*.*\\*\\/)?" + // an optional block comment
							@"(?:\s*)\(.*\))|(background\-image:\\\d{4}))",
				RegexOptions.Compiled | RegexOptions.IgnoreCase);
		}

		public override int ImpactOf(string value)
		{
			// Lowercasing keeps indexes aligned with the original value for these ASCII keywords,
			// so styleIdx can be passed to the case-insensitive regex on the unlowered value.
			string valueLower = value.ToLower();
			int styleIdx = valueLower.IndexOf("style");
			if (styleIdx != -1 && ShouldCheckPattern(valueLower, styleIdx))
			{
				if (_pattern.IsMatch(value, styleIdx))
				{
					return (int)CheckResultState.exploitedXSS;
				}
			}
			return (int)CheckResultState.nothingDetected;
		}

		private static bool ShouldCheckPattern(string lower, Int32 styleIdx)
		{
			// Both keywords must appear after the first "style"; text before it is ignored by this
			// cheap precheck and by the regex.
			int afterStyle = styleIdx + 5;    // "style".Length
			
			// if there is no "url( in the text, we don't want to bother
			if (lower.IndexOf("url", afterStyle) != -1)
			{
				return true;
			}

			// could also be a background-image:\0003a1;
			if (lower.IndexOf("background-image", afterStyle) != -1)
			{
				return true;
			}
			return false;
		}
	}

	public class VariableAssignmentSearcher : CustomSearcher
	{
		private Regex _pattern;

		public VariableAssignmentSearcher() : base("CS-VARASSIGN-1")
		{
			// we want to find things that look like: \sFOO=anything;
			PatternBuilder builder = new PatternBuilder();
			_pattern = builder
				.MatchesOneOfThesePatterns(new string[] { @"\s", ";" })
				.AnythingThenLiterally("=")
				.AnythingThenLiterally(";")
				.Build();
		}

		public override Int32 ImpactOf(string value)
		{
			if (_pattern.IsMatch(value))
			{
				// Concatenation collapsing runs only when a '+' is present, so split function
				// names like "al"+"ert" are rejoined before the function check.
				if (value.IndexOf("+") != -1)
				{
					// collapse all concatenated string literals (including delimiters)
					value = LanlaTra.Sensors.Rasp.Rules.Xss.XssConstants.ConcatPattern.Replace(value, string.Empty);
				}
				
				// if it also has common functions in it,
				// we'll say that it's more severe
				if (ValueContainsCommonFunctions(value))
				{
					return (Int32)CheckResultState.suspectedXSS;
				}
				else
				{
					return (Int32)CheckResultState.malformedInput;
				}
			}
			return (Int32)CheckResultState.nothingDetected;
		}

		private static bool ValueContainsCommonFunctions(string value)
		{
			for (int c = 0; c < LanlaTra.Sensors.Rasp.Rules.Xss.XssConstants.CommonFunctions.Count; c++)
			{
				if (value.Contains(LanlaTra.Sensors.Rasp.Rules.Xss.XssConstants.CommonFunctions[c]))
				{
					return true;
				}
			}
			return false;
		}
	}
}
