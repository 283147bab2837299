/*
 * Shared XSS helpers. The first removes quote-plus-quote string concatenation with a
 * caller-supplied regex. The second reports whether a value contains any of a fixed list of
 * JavaScript function names, using a prebuilt Aho-Corasick searcher.
 */
namespace LanlaTra.Product.Protect.Rules.Xss
{
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using LanlaTra.Utilities.AhoCorasick;
using NLog;

public static class XssConstants
{
    private static readonly ILogger Logger = NLogManager.CreateLogger("XssConstants");

    //Common JS Functions used in XSS attacks.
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

    //Regular expressions to catch concat combos
    //Force match one or more quotes next to one another
    public static string ConcatPattern = "('|\")(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)\\+(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)('|\")";

    /// <summary>
    /// Removes every match of pattern, which with ConcatPattern turns "'al' + 'ert'" into
    /// "'alert'". If the regex times out, the exception is logged at debug level and the value is
    /// returned as it was, with no partial replacement.
    /// </summary>
    public static string ReplaceConcat(Regex pattern, string value)
    {
       try
       {
            value = pattern.Replace(value, string.Empty);
       }
       catch (RegexMatchTimeoutException e)
       {
            Logger.Debug(
                () =>
                    $"XSS Concat Pattern replace took longer then the configured deadline of {pattern.MatchTimeout.TotalMilliseconds}ms to execute, " +
                    "and was cancelled to protect the client application. This may cause a false-negative." );
        }

        return value;
    }

    /// <summary>
    /// Static fields initialise in textual order, so CommonFunctions is already filled when this
    /// searcher is built; moving this field above the list would pass it null.
    /// </summary>
    private static readonly AhoCorasickStringSearcher _commonFunctionSearcher =
        new AhoCorasickStringSearcher(CommonFunctions);

    /// <summary>
    /// True as soon as the searcher reports any occurrence of any listed name anywhere in value.
    /// </summary>
    public static bool StringContainsCommonXssFunctions(string value)
    {
        return _commonFunctionSearcher.Search(value).Any();
    }
}
}
