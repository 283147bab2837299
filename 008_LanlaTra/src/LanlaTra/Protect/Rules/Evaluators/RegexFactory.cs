using System;
using System.Text.RegularExpressions;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Protect.Rules.Evaluators
{
    /// <summary>
    /// Central location for building RegEx objects and controlling options such as RegexOptions.
    /// </summary>
    public class RegexFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RegexFactory));

        private readonly TimeSpan _patternDeadline;
        private readonly TimeSpan _probeAnalysisPatternDeadline;

        public RegexFactory(IConfiguration configuration)
        {
            var patternDeadline = configuration.GetIntValue("agent.dotnet.protect_searchers_single_pattern_deadline_ms");
            // Zero or negative means no per-match limit. For example, 250 gives each match 250 ms
            // before .NET throws RegexMatchTimeoutException.
            _patternDeadline = patternDeadline <= 0 ? Regex.InfiniteMatchTimeout : TimeSpan.FromMilliseconds(patternDeadline);

            var probeAnalysisPatternDeadline = configuration.GetIntValue("agent.dotnet.protect_searchers_probe_analysis_single_pattern_deadline_ms");
            _probeAnalysisPatternDeadline = probeAnalysisPatternDeadline <= 0 ? Regex.InfiniteMatchTimeout : TimeSpan.FromMilliseconds(probeAnalysisPatternDeadline);

            // NLog runs this generator only when Trace is enabled, so the strings are not built
            // otherwise.
            Logger.Trace(() =>
            {
                var patternLog = _patternDeadline == Regex.InfiniteMatchTimeout ? "<infinite>" : $"{_patternDeadline.TotalMilliseconds}ms";
                var probeAnalysisPatternLog = _probeAnalysisPatternDeadline == Regex.InfiniteMatchTimeout ? "<infinite>" : $"{_probeAnalysisPatternDeadline.TotalMilliseconds}ms";

                return $"Configured a deadline search interval of '{patternLog}' on all patterns. For 'Probe Analysis' configured a deadline search interval of '{probeAnalysisPatternLog}' on all patterns.";
            });
        }

        /// <summary>
        /// Create a regex with all the configured options.
        /// </summary>
        /// <param name="pattern">The Regex pattern</param>
        /// <param name="ignoreCase">The RegexOptions.IgnoreCase option</param>
        /// <param name="singleLine">The RegexOptions.Singleline option</param>
        /// <param name="isProbeAnalysis">Whether pattern being created is used for Probe Analysis or not</param>
        /// <returns>A new Regex object</returns>
        public Regex Create(string pattern, bool ignoreCase, bool singleLine = true, bool isProbeAnalysis = false)
        {
            // ExplicitCapture skips capturing unnamed groups. Compiled makes construction costlier
            // but matching faster, which is why CreateLazy exists.
            var options = RegexOptions.ExplicitCapture | RegexOptions.Compiled;

            if (ignoreCase)
            {
                options |= RegexOptions.IgnoreCase;
            }

            if (singleLine)
            {
                options |= RegexOptions.Singleline;
            }

            // Probe analysis patterns get their own per-match deadline, separate from normal
            // request evaluation.
            var addedDeadline = !isProbeAnalysis ? _patternDeadline : _probeAnalysisPatternDeadline;

            return new Regex(pattern, options, addedDeadline);
        }

        /// <summary>
        /// Create a regex with all the configured options in lazy way.
        /// </summary>
        /// <param name="pattern">The Regex pattern</param>
        /// <param name="ignoreCase">The RegexOptions.IgnoreCase option</param>
        /// <param name="singleLine">The RegexOptions.Singleline option</param>
        /// <param name="isProbeAnalysis">Whether pattern being created is used for Probe Analysis or not</param>
        /// <returns>A new Regex object</returns>
        public Lazy<Regex> CreateLazy(string pattern, bool ignoreCase, bool singleLine = true, bool isProbeAnalysis = false)
        {
            // ExecutionAndPublication compiles the regex only once, even when several threads
            // touch Value first.
            return new Lazy<Regex>(() => Create(pattern, ignoreCase, singleLine, isProbeAnalysis), LazyThreadSafetyMode.ExecutionAndPublication);
        }
    }
}
