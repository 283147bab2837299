/*
 * Builds the Regex objects used by protect searchers, with match timeouts read from configuration
 * once at construction. There are two deadlines, one for ordinary searches and one for probe
 * analysis, and each call picks between them with a flag. CreateLazy wraps the same construction
 * so a pattern is built only when first used.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;
using System;
using System.Text.RegularExpressions;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    public class RegexFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RegexFactory));

        private readonly TimeSpan _patternDeadline;
        private readonly TimeSpan _probeAnalysisPatternDeadline;

        public RegexFactory(IConfiguration configuration)
        {
            // Zero or less means no timeout (InfiniteMatchTimeout). For example, 50 gives a 50 ms
            // limit, after which a match throws RegexMatchTimeoutException.
            var patternDeadlineMilliseconds = configuration.GetIntValue("agent.dotnet.protect_searchers_single_pattern_deadline_ms");
            _patternDeadline = patternDeadlineMilliseconds <= 0 ? Regex.InfiniteMatchTimeout : TimeSpan.FromMilliseconds(patternDeadlineMilliseconds);

            var probeAnalysisPatternDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_probe_analysis_single_pattern_deadline_ms");
            _probeAnalysisPatternDeadline = probeAnalysisPatternDeadlineMs <= 0 ? Regex.InfiniteMatchTimeout : TimeSpan.FromMilliseconds(probeAnalysisPatternDeadlineMs);

            // Passed as a delegate rather than a string, so the message is formatted only if the
            // logger invokes it.
            Logger.Trace(GetDeadlinesMessage);
        }

        public Regex Create(string pattern, bool ignoreCase, bool singleLine = true, bool isProbeAnalysis = false)
        {
            // ExplicitCapture stops unnamed groups from capturing, and Singleline, on by default,
            // lets '.' match newlines.
            var regexOptions = RegexOptions.Compiled | RegexOptions.ExplicitCapture;
            if (ignoreCase)
            {
                regexOptions |= RegexOptions.IgnoreCase;
            }

            if (singleLine)
            {
                regexOptions |= RegexOptions.Singleline;
            }

            var deadline = isProbeAnalysis ? _probeAnalysisPatternDeadline : _patternDeadline;

            return new Regex(pattern, regexOptions, deadline);
        }

        public Lazy<Regex> CreateLazy(string pattern, bool ignoreCase, bool singleLine = true, bool isProbeAnalysis = false)
        {
            // The lambda captures the arguments, and the Regex is constructed and compiled on the
            // first read of Value.
            return new Lazy<Regex>(() => Create(pattern, ignoreCase, singleLine, isProbeAnalysis));
        }

        private string GetDeadlinesMessage()
        {
            var patternDeadline = _patternDeadline == Regex.InfiniteMatchTimeout
                ? "<infinite>"
                : $"{_patternDeadline.TotalMilliseconds}ms";

            var probeAnalysisDeadline = _probeAnalysisPatternDeadline == Regex.InfiniteMatchTimeout
                ? "<infinite>"
                : $"{_probeAnalysisPatternDeadline.TotalMilliseconds}ms";

            return $"Configured a deadline search interval of '{patternDeadline}' on all patterns. " +
                   $"For 'Probe Analysis' configured a deadline search interval of '{probeAnalysisDeadline}' on all patterns.";
        }
    }
}
