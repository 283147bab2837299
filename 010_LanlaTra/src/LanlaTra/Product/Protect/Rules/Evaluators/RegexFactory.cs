/*
 * Builds Regex instances that share one option set and carry a match timeout read from
 * configuration. There are two timeouts, one for normal searches and one for probe analysis, and
 * Create picks between them with isProbeAnalysis. Both are read once, in the constructor, so later
 * configuration changes don't reach a factory that already exists. CreateLazy puts the same
 * construction off until the first access to Value.
 */
using System;
using System.Text.RegularExpressions;

using DalteNo.Configurations;
using DalteNo.Logs;

using NLog;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    /// <summary>
    /// Centralized factory for <see cref="Regex"/> that can be initialized with configuration.
    /// </summary>
    public class RegexFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RegexFactory));

        private readonly TimeSpan _patternDeadline; // How long an individual pattern has until it throws an ex and is abandoned, passed to the Regex constructor
        private readonly TimeSpan _probeAnalysisPatternDeadline;

        public RegexFactory(IConfiguration configuration)
        {
            var patternDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_single_pattern_deadline_ms");
            // A configured value of 0 or less means no timeout. For example, 50 gives a 50ms limit
            // per match, while 0 or -5 gives InfiniteMatchTimeout.
            _patternDeadline = patternDeadlineMs <= 0 ? Regex.InfiniteMatchTimeout : TimeSpan.FromMilliseconds(patternDeadlineMs);

            var probeAnalysisPatternDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_probe_analysis_single_pattern_deadline_ms");
            _probeAnalysisPatternDeadline = probeAnalysisPatternDeadlineMs <= 0
                ? Regex.InfiniteMatchTimeout
                : TimeSpan.FromMilliseconds(probeAnalysisPatternDeadlineMs);

            // Shows an infinite deadline as "<infinite>", because InfiniteMatchTimeout would
            // otherwise print as -1ms.
            Logger.Trace(() =>
            {
                var formattedPatternDeadline = _patternDeadline != Regex.InfiniteMatchTimeout
                    ? $"{_patternDeadline.TotalMilliseconds}ms"
                    : "<infinite>";
                var formattedProbeAnalysisDeadline = _probeAnalysisPatternDeadline != Regex.InfiniteMatchTimeout
                    ? $"{_probeAnalysisPatternDeadline.TotalMilliseconds}ms"
                    : "<infinite>";
                return $"Configured a deadline search interval of '{formattedPatternDeadline}' on all patterns. " +
                    $"For 'Probe Analysis' configured a deadline search interval of '{formattedProbeAnalysisDeadline}' on all patterns.";
            });
        }

        public Regex Create(string pattern, bool ignoreCase, bool singleLine = true, bool isProbeAnalysis = false)
        {
            // Compiled makes construction slower in exchange for faster matching. ExplicitCapture
            // stops unnamed groups from capturing, so only named groups record captures.
            var opts = RegexOptions.Compiled | RegexOptions.ExplicitCapture;
            if (ignoreCase)
            {
                opts |= RegexOptions.IgnoreCase;
            }
            if (singleLine)
            {
                // Singleline lets '.' match newline characters too, so a pattern can run across
                // lines in multi-line input.
                opts |= RegexOptions.Singleline;
            }
            // An invalid pattern throws ArgumentException here, and a match that runs past the
            // chosen timeout throws RegexMatchTimeoutException in the caller.
            return new Regex(pattern, opts, isProbeAnalysis ? _probeAnalysisPatternDeadline : _patternDeadline);
        }

        public Lazy<Regex> CreateLazy(string pattern, bool ignoreCase, bool singleLine = true, bool isProbeAnalysis = false)
        {
            // ExecutionAndPublication lets only one thread run Create. If Create throws, Lazy
            // caches the exception and throws it again on every access to Value.
            return new Lazy<Regex>(() => Create(pattern, ignoreCase, singleLine, isProbeAnalysis), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        }
    }
}
