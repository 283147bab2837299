/*
 * Runs one rule's evaluators in list order on a single input, writing into a shared result. It
 * stops at the first evaluator that returns true or once a total deadline passes. The normal and
 * probe-analysis deadlines are read at construction and read again whenever either key changes
 * through ConfigChanged, and Dispose removes that handler. The deadline is a
 * CancellationTokenSource that cancels after the set time. The token is checked between evaluators
 * and passed into each one, so an evaluator already running stops only if it observes the token
 * itself. Exceptions from evaluators are logged and swallowed, and slow runs produce warnings
 * without being stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;

using NLog;

namespace LanlaTra.Product.Protect.Rules.Evaluators
{
    /// <summary>
    /// Executes a collection of <see cref="IProtectEvaluator"/> with an allotted time to perform their operation against an aggregate time limit
    /// with all evaluators. The order of the search is the order of the evaluators provided.
    /// </summary>
    public class TimeBoxedEvaluatorCollection : IDisposable
    {
        /// <summary>
        /// Only a logging threshold, applied to each evaluator and to the whole run; passing it
        /// never stops evaluation.
        /// </summary>
        private const long GlobalWarnTimeoutMilliseconds = 10000;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TimeBoxedEvaluatorCollection));

        private readonly string _ruleId;
        /// <summary>
        /// The raw milliseconds are kept next to the TimeSpan so that Evaluate can check for &lt;=
        /// 0 and choose the path with no timeout.
        /// </summary>
        private int _ruleDeadlineMs; // How long the searcher has until it stops running other searchers in the TimeBoxedEvaluatorCollection
        private int _probeAnalysisRuleDeadlineMs;
        private TimeSpan _ruleDeadline;
        private TimeSpan _probeAnalysisRuleDeadline;
        private readonly List<IProtectEvaluator> _evaluators;
        private readonly IStopwatchWrapFactory _stopwatchWrapFactory;
        private readonly IConfiguration _configuration;

        public TimeBoxedEvaluatorCollection(IConfiguration configuration, IStopwatchWrapFactory stopwatchWrapFactory, string ruleId, List<IProtectEvaluator> evaluators)
        {
            // Kept so that OnConfigChanged can read the deadlines again later.
            _configuration = configuration; // Needed for config updates
            Configure(configuration); // Sets timeout
            _stopwatchWrapFactory = stopwatchWrapFactory;
            _ruleId = ruleId;
            _evaluators = evaluators;
            // The subscription keeps this instance reachable from the configuration until Dispose
            // is called.
            _configuration.ConfigChanged += OnConfigChanged;
        }

        private void Configure(IConfiguration configuration)
        {
            // Setup the pattern timeouts
            _ruleDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_total_rule_deadline_ms");
            // TimeSpan.MaxValue is never handed to CancellationTokenSource, which would reject it,
            // because Evaluate sends every <= 0 value down the path with no token.
            _ruleDeadline = _ruleDeadlineMs <=  0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(_ruleDeadlineMs); // If it's <= 0, there shouldn't be a timeout
            _probeAnalysisRuleDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_probe_analysis_total_rule_deadline_ms");
            _probeAnalysisRuleDeadline = _probeAnalysisRuleDeadlineMs <= 0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(_probeAnalysisRuleDeadlineMs);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // A change to either key reloads both deadlines.
            if (e.ChangedContainsAny("agent.dotnet.protect_searchers_total_rule_deadline_ms") ||
                e.ChangedContainsAny("agent.dotnet.protect_searchers_probe_analysis_total_rule_deadline_ms"))
            {
                Configure(_configuration);
            }
        }

        public void Evaluate(string value, SignatureEvaluationResult result, bool isProbeAnalysis = false)
        {
            // If there is no timeout, then just evaluate
            if ((isProbeAnalysis ? _probeAnalysisRuleDeadlineMs : _ruleDeadlineMs) <= 0)
            {
                Evaluate(value, result, CancellationToken.None);
                return;
            }

            // There is a deadline
            using var cancelTokenSource = new CancellationTokenSource(isProbeAnalysis ? _probeAnalysisRuleDeadline : _ruleDeadline);
            Evaluate(value, result, cancelTokenSource.Token);
        }

        private void Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken)
        {
            var stopWatchWrap = _stopwatchWrapFactory.StartNew();
            // A null list runs no evaluators, so the result keeps only what the caller set.
            for (var i = 0; _evaluators != null && i < _evaluators.Count; i++)
            {
                // Once the token is cancelled, every remaining evaluator is skipped.
                if (cancelToken.IsCancellationRequested)
                {
                    break;
                }

                var evaluator = _evaluators[i];
                // Time for each evaluator is measured as the stopwatch reading after it runs minus
                // this reading.
                var lastEvaluate = stopWatchWrap.ElapsedMilliseconds;
                var success = false;
                try
                {
                    success = evaluator.Evaluate(value, result, cancelToken);
                }
                catch (Exception e)
                {
                    // A thrown exception counts as no success, so the next evaluator still runs.
                    Logger.Debug(() => $"Problem invoking evaluator '{evaluator.Id}' on value '{value}' for {_ruleId}. Error:{e}");
                    // Swallow the exception
                }

                var completedEvaluate = stopWatchWrap.ElapsedMilliseconds - lastEvaluate;
                // For example, an evaluator taking 12000ms logs a warning and the loop carries on.
                if (completedEvaluate > GlobalWarnTimeoutMilliseconds)
                {
                    Logger.Warn($"Evaluator '{evaluator.Id}' for rule id '{_ruleId}' took {completedEvaluate}ms to execute, " +
                    $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                    $"The string being evaluated was {value.Length} in length.");
                }

                // The first success ends the search and leaves the rest of the evaluators unrun.
                if (success)
                {
                    break;
                }
            }

            // Total time spent running all evaluators
            var totalElapsed = stopWatchWrap.ElapsedMilliseconds;
            // The total covers only the evaluators that actually ran before a success or a
            // cancellation.
            if (totalElapsed > GlobalWarnTimeoutMilliseconds)
            {
                Logger.Warn($"Evaluators for rule id '{_ruleId}' took {totalElapsed}ms to execute, " +
                    $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                    $"The string being evaluated was {value.Length} in length.");
            }
        }

        public void Dispose()
        {
            // Matches the subscription made in the constructor, so the configuration stops holding
            // a reference to this instance.
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
