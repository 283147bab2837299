/*
 * Runs a rule's evaluators in order against a value under a rule-wide time budget, with separate
 * budgets for normal and probe-analysis scans. The budgets are read from configuration at
 * construction and reread when either deadline key changes, through a ConfigChanged subscription
 * that Dispose removes. Evaluate passes a cancellation token that fires when the budget elapses to
 * the loop and to each evaluator. Slow work is logged, not cut short.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;
using NLog;

namespace LanlaTra.Protect.Rules.Evaluators
{
    /// <summary>
    /// Responsible for setting a rule-wide time deadline and running through all children evaluators until
    /// completion or when the deadline has been reached.
    /// </summary>
    public class TimeBoxedEvaluatorCollection : IDisposable
    {
        /// <summary>
        /// This is a fixed 10-second threshold for warning logs only; it cancels nothing.
        /// </summary>
        private const long GlobalWarnTimeoutMilliseconds = 10000L;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TimeBoxedEvaluatorCollection));

        private readonly string _ruleId;

        /// <summary>
        /// The raw millisecond values are kept because Evaluate tests them, not the TimeSpans, to
        /// decide whether to create a token.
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
            List<IProtectEvaluator> evaluators)
        {
            _configuration = configuration;
            _stopwatchWrapFactory = stopwatchWrapFactory;
            _ruleId = ruleId;
            _evaluators = evaluators;

            Configure(configuration);

            _configuration.ConfigChanged += OnConfigChanged;
        }

        private void Configure(IConfiguration configuration)
        {
            _ruleDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_total_rule_deadline_ms");
            // Zero or negative means no deadline; in that case Evaluate sees the raw value and
            // uses CancellationToken.None instead.
            _ruleDeadline = _ruleDeadlineMs <= 0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(_ruleDeadlineMs);

            _probeAnalysisRuleDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_probe_analysis_total_rule_deadline_ms");
            _probeAnalysisRuleDeadline = _probeAnalysisRuleDeadlineMs <= 0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(_probeAnalysisRuleDeadlineMs);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only changes to the two deadline keys trigger a reload, and a reload rereads both.
            if (e.ChangedContainsAny("agent.dotnet.protect_searchers_total_rule_deadline_ms") || e.ChangedContainsAny("agent.dotnet.protect_searchers_probe_analysis_total_rule_deadline_ms"))
                Configure(_configuration);
        }

        public void Evaluate(string value, SignatureEvaluationResult result, bool isProbeAnalysis = false)
        {
            var searchTimeout = isProbeAnalysis ? _probeAnalysisRuleDeadlineMs : _ruleDeadlineMs;

            if (searchTimeout <= 0)
            {
                Evaluate(value, result, CancellationToken.None, isProbeAnalysis);
            }
            else
            {
                var addedDeadline = isProbeAnalysis ? _probeAnalysisRuleDeadline : _ruleDeadline;
                // The source cancels its token once the deadline passes, for example 500 ms after
                // creation for a setting of 500. Disposing the source after the scan releases its
                // timer.
                using (var source = new CancellationTokenSource(addedDeadline))
                {
                    Evaluate(value, result, source.Token, isProbeAnalysis);
                }
            }
        }

        private void Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken, bool isProbeAnalysis)
        {
            IStopwatchWrap stopwatch = _stopwatchWrapFactory.StartNew();

            var elapsedTime = 0L;
            var hasTimeoutOccurred = false;

            // The token is checked before each evaluator, so an expired deadline skips the rest,
            // but an evaluator already running stops only if it watches the token itself.
            for (var index = 0; !cancelToken.IsCancellationRequested && _evaluators != null && index < _evaluators.Count; index++)
            {
                var evaluator = _evaluators[index];

                var currentElapsedTime = stopwatch.ElapsedMilliseconds;

                try
                {
                    // A true return ends the loop after the warning check below.
                    hasTimeoutOccurred = evaluator.Evaluate(value, result, cancelToken);
                }
                catch (Exception e)
                {
                    Logger.Debug(() => $"Problem invoking evaluator '{evaluator.Id}' on value '{value}' for {_ruleId}. Error:{e}");
                }

                var evaluatorElapsedTime = stopwatch.ElapsedMilliseconds - currentElapsedTime;

                // The time for one evaluator is the stopwatch difference around its call; for
                // example, 12000 minus 1500 gives 10500 ms, which is over 10000 and produces a
                // warning.
                if (evaluatorElapsedTime > GlobalWarnTimeoutMilliseconds)
                {
                    Logger.Warn($"Evaluator '{evaluator.Id}' for rule id '{_ruleId}' took {evaluatorElapsedTime}ms to execute, " +
                                $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                                $"The string being evaluated was {value.Length} in length.");
                }

                if (hasTimeoutOccurred)
                {
                    break;
                }
            }

            elapsedTime = stopwatch.ElapsedMilliseconds;

            // The total covers the whole loop, so several evaluators that each stay under 10
            // seconds can still trigger this warning together.
            if (elapsedTime > GlobalWarnTimeoutMilliseconds)
            {
                Logger.Warn($"Evaluators for rule id '{_ruleId}' took {elapsedTime}ms to execute, " +
                            $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                            $"The string being evaluated was {value.Length} in length.");
            }
        }

        /// <summary>
        /// Dispose instance and stop all concurrent processing.
        /// </summary>
        public void Dispose()
        {
            // Removing the handler stops configuration changes from calling back into this
            // instance.
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
