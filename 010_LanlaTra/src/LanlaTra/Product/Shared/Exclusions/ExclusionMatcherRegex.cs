using System;
using System.Text.RegularExpressions;
using NLog;

namespace LanlaTra.Product.Shared.Exclusions
{
    // TryCreateRegex of the URL and queue matchers (ExclusionMatcher.cs), written from their callers
    // and from InputExclusionMatcher's own: a pattern that does not compile is logged and skipped.
    public partial class UrlExclusionMatcher
    {
        private static bool TryCreateRegex(string exclusionName, string pattern, out Regex regex)
        {
            return ExclusionRegex.TryCreate("URL", exclusionName, pattern, RegexTimeout, Logger, out regex);
        }
    }

    public partial class QueueExclusionMatcher
    {
        private static bool TryCreateRegex(string exclusionName, string pattern, out Regex regex)
        {
            return ExclusionRegex.TryCreate("queue", exclusionName, pattern, RegexTimeout, Logger, out regex);
        }
    }

    internal static class ExclusionRegex
    {
        public static bool TryCreate(string kind, string exclusionName, string pattern, TimeSpan timeout, ILogger logger, out Regex regex)
        {
            try
            {
                regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline, timeout);
                return true;
            }
            catch (Exception e)
            {
                logger.Error($"Error creating Regex for {kind} exclusion '{exclusionName}' with pattern '{pattern}'. Error: {e}");
            }

            regex = null;
            return false;
        }
    }
}
