/*
 * Holds shared XSS helpers: a regex pattern for quoted string concatenation, which ReplaceConcat
 * removes, and a list of JavaScript function names searched with a prebuilt Aho-Corasick searcher.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.Xss
{
    public static class XssConstants
    {
        private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(XssConstants));

        public static string ConcatPattern = "('|\")(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)\\+(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)('|\")";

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
        /// Static initializers run in declaration order, so this field must stay below
        /// CommonFunctions, or it would be built from a null list.
        /// </summary>
        private static readonly DalteNo.Utilities.AhoCorasick.AhoCorasickStringSearcher _commonFunctionSearcher = new DalteNo.Utilities.AhoCorasick.AhoCorasickStringSearcher(CommonFunctions);

        public static string ReplaceConcat(System.Text.RegularExpressions.Regex pattern, string value)
        {
            try
            {
                return pattern.Replace(input: value, replacement: string.Empty);
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                Logger.Debug(() =>
                    $"XSS Concat Pattern replace took longer then the configured deadline of {pattern.MatchTimeout.TotalMilliseconds}ms to execute, " +
                    $"and was cancelled to protect the client application. This may cause a false-negative.");
            }

            // This is reached only after a timeout; the input comes back unchanged, with its
            // concatenations left in place.
            return value;
        }

        /// <summary>
        /// True when any listed name occurs in the value, for example "x=eval(y)" contains "eval".
        /// </summary>
        public static bool StringContainsCommonXssFunctions(string value)
        {
            return _commonFunctionSearcher.Search(value).Any();
        }
    }
}
