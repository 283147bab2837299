/*
 * Runs a rule's evaluators one after another over a value under an overall deadline. It stops at
 * the first evaluator that returns true or once the deadline's cancellation token fires. Deadlines
 * for normal and probe-analysis searches come from configuration: they are read in the constructor
 * and reread on ConfigChanged when either key changes, and Dispose removes that handler. The
 * public Evaluate picks a deadline and builds a token, and the private one walks the list, logging
 * exceptions and warning about slow evaluators.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    public class TimeBoxedEvaluatorCollection : IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TimeBoxedEvaluatorCollection));

        // if this is exceeded, warn
        private const long GlobalWarnTimeoutMilliseconds = 10_000;

        private readonly string _ruleId;

        /// <summary>
        /// Both the raw millisecond values and the TimeSpans are kept, because Evaluate tests the
        /// integers for zero or less to skip the token entirely.
        /// </summary>
        private int _ruleDeadlineMs;
        private int _probeAnalysisRuleDeadlineMs;
        private TimeSpan _ruleDeadline;
        private TimeSpan _probeAnalysisRuleDeadline;
        private readonly List<IProtectEvaluator> _evaluators;
        private readonly IStopwatchWrapFactory _stopwatchWrapFactory;
        private readonly IConfiguration _configuration;

        public TimeBoxedEvaluatorCollection(IConfiguration configuration, IStopwatchWrapFactory stopwatchWrapFactory, string ruleId, List<IProtectEvaluator> evaluators)
        {
            _configuration = configuration;

            _stopwatchWrapFactory = stopwatchWrapFactory;
            Configure(configuration);

            _configuration.ConfigChanged += OnConfigChanged;

            _ruleId = ruleId;
            _evaluators = evaluators;
        }

        private void Configure(IConfiguration configuration)
        {
            _ruleDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_total_rule_deadline_ms");
            // Zero or less maps to TimeSpan.MaxValue, but Evaluate takes the no-deadline path
            // first, so that value is never used.
            _ruleDeadline = _ruleDeadlineMs <= 0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(_ruleDeadlineMs);

            _probeAnalysisRuleDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_probe_analysis_total_rule_deadline_ms");
            _probeAnalysisRuleDeadline = _probeAnalysisRuleDeadlineMs <= 0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(_probeAnalysisRuleDeadlineMs);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only the two rule-deadline keys trigger a reload; changes to other keys leave these
            // fields as they are.
            if (e.ChangedContainsAny("agent.dotnet.protect_searchers_total_rule_deadline_ms")
                || e.ChangedContainsAny("agent.dotnet.protect_searchers_probe_analysis_total_rule_deadline_ms"))
            {
                Configure(_configuration);
            }
        }

        public void Evaluate(string value, SignatureEvaluationResult result, bool isProbeAnalysis = false)
        {
            var deadlineMilliseconds = isProbeAnalysis ? _probeAnalysisRuleDeadlineMs : _ruleDeadlineMs;
            // With no deadline the loop gets CancellationToken.None, which never cancels, and no
            // CancellationTokenSource is created. That constructor would reject a
            // TimeSpan.MaxValue delay.
            if (deadlineMilliseconds <= 0)
            {
                Evaluate(value, result, CancellationToken.None);
                return;
            }

            var deadline = isProbeAnalysis ? _probeAnalysisRuleDeadline : _ruleDeadline;

            // With 200 ms configured, for example, the source cancels its token 200 ms after this
            // point. It is disposed once evaluation returns.
            using (var cancelSource = new CancellationTokenSource(deadline))
            {
                Evaluate(value, result, cancelSource.Token);
            }
        }

        private void Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken)
        {
            var stopwatch = _stopwatchWrapFactory.StartNew();

            var evaluated = false;
            var evaluatorsIndex = 0;
            // The token is checked before each evaluator, so an evaluator that is already running
            // is cut short only if it honours the token itself.
            while (!cancelToken.IsCancellationRequested && _evaluators != null && evaluatorsIndex < _evaluators.Count)
            {
                var evaluator = _evaluators[evaluatorsIndex];

                var timeStart = stopwatch.ElapsedMilliseconds;

                try
                {
                    evaluated = evaluator.Evaluate(value, result, cancelToken);
                }
                catch (Exception e)
                {
                    // Exceptions are logged at debug level and count as no match. Evaluated keeps
                    // the false from the previous pass, so the loop moves on to the next
                    // evaluator.
                    Logger.Debug(() => $"Problem invoking evaluator '{evaluator.Id}' on value '{value}' for {_ruleId}. Error:{e}");
                }

                var difference = stopwatch.ElapsedMilliseconds - timeStart;

                // Any single evaluator taking over 10,000 ms, such as 12,000, gets its own
                // warning. The total after the loop gets the same check.
                if (difference > GlobalWarnTimeoutMilliseconds)
                {
                    Logger.Warn($"Evaluator '{evaluator.Id}' for rule id '{_ruleId}' took {difference}ms to execute, " +
                                $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                                $"The string being evaluated was {value.Length} in length.");
                }

                if (evaluated)
                {
                    break;
                }

                evaluatorsIndex++;
            }

            var totalMS = stopwatch.ElapsedMilliseconds;

            if (totalMS > GlobalWarnTimeoutMilliseconds)
            {
                Logger.Warn($"Evaluators for rule id '{_ruleId}' took {totalMS}ms to execute, " +
                            $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                            $"The string being evaluated was {value.Length} in length.");
            }
        }

        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
