namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    using System;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Common.Configurations;
    using Common.Logs;
    using NLog;

    /// <summary>
    /// Re-useable helper class to allow us to create an instance of Regex per-PatternEvaluator
    /// instance rather than share a single Regex instance, even when parsing the identical
    /// patterns.
    ///
    /// Here we also have the opportunity to provide a default regex timeout for all regex
    /// instances as well as permit our customers to set that configuration, hopefully
    /// avoiding any possibility of bad regular expressions being synthesized catastrophic
    /// backtracking to application performance.
    /// </summary>
    public class RegexFactory
    {
        // ReSharper disable once InconsistentNaming
        private static readonly ILogger Logger = NLogManager.CreateLogger( "RegexFactory" );

        /// <summary>
        /// Per-match timeout applied to each Regex; Regex.InfiniteMatchTimeout when the configured
        /// value is zero or negative.
        /// </summary>
        private readonly TimeSpan _patternDeadline;
        private readonly TimeSpan _probeAnalysisPatternDeadline;

        public RegexFactory( IConfiguration configuration )
        {
            // A value of zero or below means no per-pattern timeout, so a slow pattern runs until
            // it finishes.
            var cappedTime = configuration.GetIntValue(
                ConfigKeys.ProtectSearchersSinglePatternDeadlineMsKey );

            _patternDeadline = cappedTime > 0
                ? TimeSpan.FromMilliseconds( cappedTime )
                : Regex.InfiniteMatchTimeout;

            var probeAnalysisCappedTime = configuration.GetIntValue(
                ConfigKeys.ProtectSearchersProbeAnalysisSinglePatternDeadlineMsKey );

            // Probe analysis has its own deadline key so its patterns can be capped apart from
            // normal searches; a value of 500 gives a 500ms timeout.
            _probeAnalysisPatternDeadline = probeAnalysisCappedTime > 0
                ? TimeSpan.FromMilliseconds( probeAnalysisCappedTime )
                : Regex.InfiniteMatchTimeout;

            // Deferred message, so the string is only built when trace logging is on.
            Logger.Trace( () => $"{ConfigMessage()}" );
        }

        /// <summary>
        /// Formats both deadlines for the trace log, showing "&lt;infinite&gt;" when no timeout
        /// applies.
        /// </summary>
        private string ConfigMessage()
        {
            var patternDeadline = _patternDeadline == Regex.InfiniteMatchTimeout
                ? "<infinite>"
                : $"{_patternDeadline.TotalMilliseconds}ms";

            var probeDeadline = _probeAnalysisPatternDeadline == Regex.InfiniteMatchTimeout
                ? "<infinite>"
                : $"{_probeAnalysisPatternDeadline.TotalMilliseconds}ms";

            return $"Configured a deadline search interval of '{patternDeadline}' on all " +
                $"patterns. For 'Probe Analysis' configured a " +
                $"deadline search interval of '{probeDeadline}' on all patterns.";
        }

        /// <summary>
        /// Every call builds a new Regex, so evaluators never share an instance even for identical
        /// patterns.
        /// </summary>
        public Regex Create( string pattern, bool ignoreCase, bool singleLine = true, bool isProbeAnalysis = false )
        {
            // ExplicitCapture skips unnamed groups and Compiled trades a slower build for faster
            // matching on repeated use.
            var options = RegexOptions.ExplicitCapture | RegexOptions.Compiled;

            if ( ignoreCase )
            {
                options |= RegexOptions.IgnoreCase;
            }

            if ( singleLine )
            {
                // Singleline lets '.' match newlines, so a payload split across lines still
                // matches.
                options |= RegexOptions.Singleline;
            }

            // A match that runs past the chosen deadline throws RegexMatchTimeoutException out of
            // the match call.
            return new Regex(
                pattern,
                options,
                isProbeAnalysis
                    ? _probeAnalysisPatternDeadline
                    : _patternDeadline );
        }

        /// <summary>
        /// Defers the compiled build until first use; ExecutionAndPublication makes concurrent
        /// first callers build only once.
        /// </summary>
        public Lazy<Regex> CreateLazy( string pattern, bool ignoreCase, bool singleLine = true, bool isProbeAnalysis = false )
        {
            return new Lazy<Regex>(
                () => Create(
                    pattern,
                    ignoreCase,
                    singleLine,
                    isProbeAnalysis ),
                LazyThreadSafetyMode.ExecutionAndPublication );
        }
    }
}
