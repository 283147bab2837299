using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Utilities.AhoCorasick;
using NLog;

namespace LanlaTra.Protect.Rules.Xss
{
    /// <summary>
    /// Constants for common XSS functions
    /// </summary>
    public static class XssConstants
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XssConstants));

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
        /// Use a given regex pattern to remove "pass-through" strings (that have no significance on the XSS attack)
        /// For example, in `"<sc"+"ript>"` the sequence `"+"` could be replaced with an empty string
        /// This is most useful when cleaning strings that are for an attack detection type, which may not be
        /// necessary to give signatures for. For example, we do not want to scan for "</sc ipt>" or "</scrip t>",
        /// which should instead be "</script>" when those strings are inputted into a search that allows spaces.
        /// </summary>
        /// <param name="pattern">a pattern (often this is static) to remove</param>
        /// <param name="value">the input string</param>
        public static string ReplaceConcat(Regex pattern, string value)
        {
            // On a regex timeout the input is returned unchanged, so later checks see the literals
            // still split.
            try
            {
                return pattern.Replace(value, String.Empty);
            }
            catch (RegexMatchTimeoutException)
            {
                Logger.Debug(
                    () => $"XSS Concat Pattern replace took longer then the configured deadline of " +
                          $"{pattern.MatchTimeout.TotalMilliseconds}ms to execute, " +
                         $"and was cancelled to protect the client application. This may cause a false-negative.");
            }

            return value;
        }

        /// <summary>
        /// Built once from CommonFunctions and shared by every caller.
        /// </summary>
        private static readonly AhoCorasickStringSearcher _commonFunctionSearcher = new AhoCorasickStringSearcher(CommonFunctions);

        /// <summary>
        /// Checks if any of the common XSS functions exist in a given string
        /// </summary>
        public static bool StringContainsCommonXssFunctions(string value)
        {
            // Any substring match counts, including inside longer words: "evaluate" matches
            // "eval".
            return _commonFunctionSearcher.Search(value).Any();
        }
    }
}
