/*
 * Holds shared XSS detection data and helpers. It provides a pattern string for quote-plus-quote
 * concatenation, a list of common JavaScript function names, and a searcher built from that list.
 * ReplaceConcat strips concatenations with a caller-supplied regex.
 * StringContainsCommonXssFunctions reports whether any listed name appears in a value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.Utilities.AhoCorasick;

namespace LanlaTra.Protect.Rules.Xss
{
	public static class XssConstants
	{
		// This is a very expensive pattern approaching 5ms for benign cases so it is in fact very slow
		public static string ConcatPattern = @"('|"")(?:\s*)(?:\/\*.*\*\/)?(?:\s*)\+(?:\s*)(?:\/\*.*\*\/)?(?:\s*)('|"")";

		public static readonly List<string> CommonFunctions = new List<string>
		{
			"alert",
			"confirm",
			"prompt",
			"eval",
			"substring",
			"setImmediate",
			"setTimeout",
			"setInterval",
			"showModalDialog",
			"Browser.msgBox",
			"postMessage"
		};
		/// <summary>
		/// Built once at type initialization, so every StringContainsCommonXssFunctions call reuses
		/// the same searcher over CommonFunctions.
		/// </summary>
		private static readonly AhoCorasickStringSearcher _commonFunctionSearcher = new AhoCorasickStringSearcher(CommonFunctions);


		public static string ReplaceConcat(Regex pattern, string value)
		{
			try
			{
				return pattern.Replace(value, string.Empty);
			}
			catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
			{
				Logging.LogDebug(() => $"XSS Concat Pattern replace took longer then the configured deadline of {pattern.MatchTimeout.TotalMilliseconds}ms to execute, " +
				"and was cancelled to protect the client application. This may cause a false-negative.");
			}

			// Reached only after a regex timeout, so the caller gets the input unchanged.
			return value;
		}

		public static bool StringContainsCommonXssFunctions(string value)
		{
			// True as soon as one match is found, so a value with several listed names costs no
			// more to classify than one with a single match.
			return _commonFunctionSearcher.Search(value).Any();
		}
	}
}
