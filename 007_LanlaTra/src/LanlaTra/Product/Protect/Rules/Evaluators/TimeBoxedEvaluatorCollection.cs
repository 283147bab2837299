/*
 * Runs a rule's evaluators in order against one value, under an optional total deadline. Two
 * deadlines, one normal and one for probe analysis, are read from configuration at construction
 * and re-read when either key changes. A setting of zero or less means no deadline. Evaluation
 * stops at the first evaluator that reports finished or once the deadline token is cancelled, and
 * any run over ten seconds, per evaluator or overall, is logged as a warning.
 */
namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Common.Configurations;
    using Common.Logs;
    using Common.Wrappers;
    using NLog;

    public class TimeBoxedEvaluatorCollection: IDisposable
    {
        /// <summary>
        /// Warning threshold in milliseconds for a single evaluator and for the whole loop; it only
        /// logs and never stops evaluation.
        /// </summary>
        private const long GlobalWarnTimeoutMilliseconds = 10000L;

        // ReSharper disable once InconsistentNaming
        private static readonly ILogger Logger = NLogManager.CreateLogger( "TimeBoxedEvaluatorCollection" );

        private readonly string _ruleId;
        /// <summary>
        /// The raw millisecond settings are kept beside the TimeSpans because Evaluate tests the
        /// raw value to decide whether a deadline applies at all.
        /// </summary>
        private int _ruleDeadlineMs;
        private int _probeAnalysisRuleDeadlineMs;
        private TimeSpan _ruleDeadline;
        private TimeSpan _probeAnalysisRuleDeadline;
        private readonly List<IProtectEvaluator> _evaluators;
        private readonly IStopwatchWrapFactory _stopwatchWrapFactory;
        private readonly IConfiguration _configuration;

        public TimeBoxedEvaluatorCollection(
            IConfiguration configuration,
            IStopwatchWrapFactory stopwatchWrapFactory,
            string ruleId,
            List<IProtectEvaluator> evaluators )
        {
            _configuration = configuration;
            _stopwatchWrapFactory = stopwatchWrapFactory;
            _ruleId = ruleId;
            _evaluators = evaluators;

            Configure( configuration );

            _configuration.ConfigChanged += OnConfigChanged;
        }

        private void Configure( IConfiguration configuration )
        {
            _ruleDeadlineMs =
                configuration.GetIntValue( ConfigKeys.ProtectSearchersTotalRuleDeadlineMsKey );

            // Zero or negative maps to TimeSpan.MaxValue, but Evaluate never builds a token source
            // from it because it checks the raw millisecond value first.
            _ruleDeadline = _ruleDeadlineMs <= 0
                ? TimeSpan.MaxValue
                : TimeSpan.FromMilliseconds( _ruleDeadlineMs );

            _probeAnalysisRuleDeadlineMs =
                configuration.GetIntValue( ConfigKeys.ProtectSearchersProbeAnalysisTotalRuleDeadlineMsKey );

            _probeAnalysisRuleDeadline = _probeAnalysisRuleDeadlineMs <= 0
                ? TimeSpan.MaxValue
                : TimeSpan.FromMilliseconds( _probeAnalysisRuleDeadlineMs );
        }

        /// <summary>
        /// Only the two deadline keys trigger a reload, and other configuration changes are
        /// ignored.
        /// </summary>
        private void OnConfigChanged( object sender, ConfigValuesChangedEventArgs e )
        {
            if ( e.ChangedContainsAny(
                ConfigKeys.ProtectSearchersTotalRuleDeadlineMsKey,
                ConfigKeys.ProtectSearchersProbeAnalysisTotalRuleDeadlineMsKey ) )
            {
                Configure( _configuration );
            }
        }

        public void Evaluate( string value, SignatureEvaluationResult result, bool isProbeAnalysis = false )
        {
            var ruleDeadlineMs = isProbeAnalysis
                ? _probeAnalysisRuleDeadlineMs
                : _ruleDeadlineMs;

            // With no deadline CancellationToken.None is used, so only a finished evaluator or the
            // end of the list stops the loop.
            if ( ruleDeadlineMs <= 0 )
            {
                Evaluate( value, result, CancellationToken.None );
                return;
            }

            // The token source cancels itself after the deadline, for example 50 ms, and is
            // disposed once evaluation returns.
            using ( var cts = new CancellationTokenSource(
                isProbeAnalysis
                    ? _probeAnalysisRuleDeadline
                    : _ruleDeadline ) )
            {
                Evaluate( value, result, cts.Token );
            }
        }

        private void Evaluate( string value, SignatureEvaluationResult result, CancellationToken cancelToken )
        {
            var stopwatch = _stopwatchWrapFactory.StartNew();

            long overalMs = 0;

            var index = 0;
            while ( _evaluators != null && index < _evaluators.Count )
            {
                // Here cancellation is checked only between evaluators, so an evaluator already
                // running stops early only if it watches the token itself.
                if ( cancelToken.IsCancellationRequested )
                {
                    break;
                }

                var evaluator = _evaluators[ index ];

                var currentMs = stopwatch.ElapsedMilliseconds;

                var finished = false;

                try
                {
                    // An exception is logged at debug level and counts as not finished, so the
                    // next evaluator still runs.
                    finished = evaluator.Evaluate( value, result, cancelToken );
                }
                catch ( Exception e )
                {
                    Logger.Debug(
                        () => $"Problem invoking evaluator '{evaluator.Id}' on value '{value}' "
                            + $"for {_ruleId}. Error:{e}" );
                }

                // Per-evaluator time is the stopwatch delta around this call. For example, 10200
                // ms at start and 21000 ms after gives 10800 ms, which exceeds 10000 ms and logs a
                // warning.
                var elapsedMillisecondsPerEval = stopwatch.ElapsedMilliseconds - currentMs;

                if ( elapsedMillisecondsPerEval > GlobalWarnTimeoutMilliseconds )
                {
                    Logger.Warn(
                        $"Evaluator '{evaluator.Id}' for rule id '{_ruleId}' " +
                        $"took {elapsedMillisecondsPerEval}ms to execute, " +
                        $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                        $"The string being evaluated was {value.Length} in length." );
                }

                // A finished evaluator ends the loop and skips the remaining ones.
                if ( finished )
                {
                    break;
                }

                index++;
            }

            // Overall time runs from stopwatch start to loop exit and covers every evaluator that
            // ran.
            overalMs = stopwatch.ElapsedMilliseconds;

            if ( overalMs > GlobalWarnTimeoutMilliseconds )
            {
                Logger.Warn(
                    $"Evaluators for rule id '{_ruleId}' " +
                    $"took {overalMs}ms to execute, " +
                    $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                    $"The string being evaluated was {value.Length} in length." );
            }
        }

        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
