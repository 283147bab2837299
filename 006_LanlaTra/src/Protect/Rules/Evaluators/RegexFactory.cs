/*
 * Builds compiled regular expressions that all share one match timeout, read from configuration
 * once when the factory is constructed; a zero or negative setting means no timeout.
 */
using System;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public class RegexFactory
    {
        private readonly TimeSpan _patternDeadline;

        public RegexFactory(IConfiguration configuration)
        {
            var intValue = configuration.GetIntValue("agent.dotnet.protect_searchers_single_pattern_deadline_ms");
            _patternDeadline = intValue <= 0 
                ? Regex.InfiniteMatchTimeout 
                : TimeSpan.FromMilliseconds(intValue);

            Logging.LogVerbose( ()=>
            {
                var deadlinString = _patternDeadline == Regex.InfiniteMatchTimeout ? "<infinite>" : $"{_patternDeadline.TotalMilliseconds}ms";
                return $"Configured a deadline search interval of '{deadlinString}' on all patterns.";
            });
        }

        public Regex Create(string pattern, bool ignoreCase, bool singleLine = true)
        {
            // ExplicitCapture stops unnamed groups from capturing; Singleline, on by default, lets
            // '.' match newlines so a pattern can span lines of the input.
            RegexOptions options = RegexOptions.ExplicitCapture | RegexOptions.Compiled;

            if (ignoreCase)
            {
                options |= RegexOptions.IgnoreCase;
            }

            if (singleLine)
            {
                options |= RegexOptions.Singleline;
            }

            // Every regex built by one factory gets the same deadline, so changing the setting
            // needs a new factory.
            return new Regex(pattern, options, _patternDeadline);
        }
    }
}
