/*
 * Joins XSS detection data with its helpers: a list of function names, a searcher built from that
 * list, and regex text that finds quote-plus-quote string joins. ReplaceConcat strips those joins
 * so that split names can be checked as whole words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.Utilities.AhoCorasick;

namespace LanlaTra.Protect.Rules.Xss
{
    public static class XssConstants
    {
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
        private static readonly AhoCorasickStringSearcher CommonFunctionsSearch = new AhoCorasickStringSearcher(CommonFunctions);

        public static string ConcatPattern = "('|\")(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)\\+(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)('|\")";

        public static string ReplaceConcat(Regex pattern, string value)
        {
            try
            {
                return pattern.Replace(value, string.Empty);
            }
            catch (RegexMatchTimeoutException _)
            {
                Logging.LogDebug(() => $"XSS Concat Pattern replace took longer then the configured deadline of {pattern.MatchTimeout.TotalMilliseconds}ms to execute, " +
                                    $"and was cancelled to protect the client application. This may cause a false-negative.");
            }
            // On timeout the unchanged input is returned, so callers keep checking the original
            // text.
            return value;
        }

        /// <summary>
        /// True when the searcher finds any listed name anywhere in the value, including inside
        /// longer words, such as eval in evaluate.
        /// </summary>
        public static bool StringContainsCommonXssFunctions(string value) => CommonFunctionsSearch.Search(value).Any();
    }
}
