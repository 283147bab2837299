using System;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Protect.Rules.Evaluators
{
    /// <summary>
    /// A class for providing a masked internals wrapper for  regular expression <see cref="Regex"/> logic.  
    /// </summary>
    public class RegexFactory
    {
        /// <summary>
        /// NLog static instance
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RegexFactory));
        
        /// <summary>
        /// The <see cref="TimeSpan"/> deadline on single regex patten matching calls.
        /// </summary>
        private readonly TimeSpan _patternDeadline;

        /// <summary>
        /// The <see cref="TimeSpan"/> deadline on single regex patten matching calls under probe analysis.
        /// </summary>
        private readonly TimeSpan _probeAnalysisPatternDeadline;

        /// <summary>
        /// Initializes a new <see cref="RegexFactory"/> instance<br />
        /// </summary>
        public RegexFactory(IConfiguration configuration)
        {
            // A zero or negative setting means no per-pattern timeout, so matching runs to
            // completion; positive values are milliseconds, e.g. 250 gives a 250ms match timeout.
            var patternDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_single_pattern_deadline_ms");
            _patternDeadline = patternDeadlineMs <= 0
                    ? Regex.InfiniteMatchTimeout
                    : TimeSpan.FromMilliseconds(patternDeadlineMs);
            // Probe analysis reads its own key with the same rule, so it can run with a different
            // limit than normal request checks.
            var probeAnalysisPatternDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_probe_analysis_single_pattern_deadline_ms");
            _probeAnalysisPatternDeadline = probeAnalysisPatternDeadlineMs <= 0
                    ? Regex.InfiniteMatchTimeout
                    : TimeSpan.FromMilliseconds(probeAnalysisPatternDeadlineMs);
            // The message is built inside the lambda so the formatting only happens when trace
            // logging is enabled.
            Logger.Trace(() =>
            {
                var logDeadline = _patternDeadline.Equals(Regex.InfiniteMatchTimeout) ? "<infinite>" : $"{_patternDeadline.TotalMilliseconds}ms";
                var probeAnalysisLogDeadline = _probeAnalysisPatternDeadline.Equals(Regex.InfiniteMatchTimeout)
                                                       ? "<infinite>"
                                                       : $"{_probeAnalysisPatternDeadline.TotalMilliseconds}ms";
                return $"Configured a deadline search interval of '{logDeadline}' on all patterns. For 'Probe Analysis' " +
                       $"configured a deadline search interval of '{probeAnalysisLogDeadline}' on all patterns.";
            });
        }

        /// <summary>
        /// Factory method for creating a <see cref="Regex"/> class 
        /// </summary>
        public Regex Create(string pattern, bool ignoreCase, bool singleLine = true, bool isProbeAnalysis = false)
        {
            // Every pattern is compiled and captures only named groups; compiling costs time up
            // front, which is why CreateLazy exists.
            var regexOptions = RegexOptions.Compiled | RegexOptions.ExplicitCapture;

            if (ignoreCase)
            {
                regexOptions |= RegexOptions.IgnoreCase;
            }

            // Singleline is on by default so '.' also matches newlines, letting a pattern span
            // multi-line input.
            if (singleLine)
            {
                regexOptions |= RegexOptions.Singleline;
            }
            
            // The timeout is fixed when the Regex is built, so a deadline change only affects
            // patterns created afterwards.
            return new Regex(pattern, regexOptions, isProbeAnalysis ? _probeAnalysisPatternDeadline : _patternDeadline);
        }
        
        /// <summary>
        /// Factory method for creating a Lazy{<see cref="Regex"/>} class 
        /// </summary>
        public Lazy<Regex> CreateLazy(string pattern,bool ignoreCase, bool singleLine = true, bool isProbeAnalysis = false)
        {
            // Defers compiling until the pattern is first used; Lazy's default mode builds it once
            // even under concurrent first access.
            return new Lazy<Regex>(() => Create(pattern, ignoreCase, singleLine, isProbeAnalysis));
        }
    }
}
