using System;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;

namespace LanlaTra.Protect.Rules.Evaluators
{
    /// <summary>
    /// Builds every searcher regex with the same per-pattern match deadline, read once when the
    /// factory is created.
    /// </summary>
    public class RegexFactory
    {
        private readonly TimeSpan maxRegexDeadline;

        /// <summary>
        /// Create an instance of this factory using the current configuration. Copy of configuration is not stored, callback events are not registered for changes in configuration.
        /// </summary>
        /// <param name="configuration"></param>
        public RegexFactory(IConfiguration configuration)
        {
            // check if agent.dotnet.protect_searchers_single_pattern_deadline_ms = 0 in Yaml, also do not allow negative integers
            int regexDeadlineConfigValue = configuration.GetIntValue("agent.dotnet.protect_searchers_single_pattern_deadline_ms");
            // Zero or a negative value means no per-pattern limit. A value of 250 gives each
            // IsMatch call 250ms before RegexMatchTimeoutException.
            maxRegexDeadline = regexDeadlineConfigValue > 0
                                   ? TimeSpan.FromMilliseconds((double)regexDeadlineConfigValue)
                                   : Regex.InfiniteMatchTimeout;
            Logging.LogVerbose(BuildCtorLog);
        }

        /// <summary>
        /// Create a regex instance from the current configuration.
        /// NOTE: Calling Regex.IsMatch(...) will create an new instance of regex on every call, callers should create a strong reference to this regex instance
        /// and re-use it to improve search times.
        /// </summary>
        /// <param name="pattern">The regex pattern to search for.</param>
        /// <param name="ignoreCase">Whether the search should ignore case.</param>
        /// <param name="singleLine">Match line endings and spaces normally during search. Default: true.</param>
        /// <returns></returns>
        public Regex Create(string pattern, bool ignoreCase, bool singleLine = true)
        {
            // ExplicitCapture stops unnamed groups from capturing, since only a yes or no match is
            // needed.
            RegexOptions regexOptions = RegexOptions.Compiled | RegexOptions.ExplicitCapture;
            if (ignoreCase)
            {
                regexOptions |= RegexOptions.IgnoreCase;
            }

            if (singleLine)
            {
                regexOptions |= RegexOptions.Singleline;
            }

            return new Regex(pattern, regexOptions, maxRegexDeadline);
        }

        /// <summary>
        /// Creates a string message containing information about the cloned Regex options used to create new Regex instances.
        /// </summary>
        /// <returns></returns>
        private string BuildCtorLog()
        {
            string regexTimeoutStr = maxRegexDeadline == Regex.InfiniteMatchTimeout
                                         ? "<infinite>"
                                         : $"{maxRegexDeadline.TotalMilliseconds}ms";
            return $"Configured a deadline search interval of '{regexTimeoutStr}' on all patterns.";
        }
    }
}
