/*
 * Runs a fixed list of protect evaluators in order against one value, all writing into one shared
 * result object. The run is held to an overall per-rule deadline. Normal and probe-analysis
 * deadlines are read at construction and reread when either configuration key changes; Dispose
 * removes that subscription. The public Evaluate picks the deadline for the mode and turns a
 * positive one into a timed cancellation token. The private Evaluate loops until an evaluator asks
 * to stop, the token is cancelled or the list ends, and warns about slow runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;
using CSUtil;
using NLog;

namespace LanlaTra.Protect.Rules.Evaluators
{
    /// <summary>
    ///  A class for evaluating a list of <see cref="IProtectEvaluator"/> instances as a collection with a timeboxed cancellation token.
    /// </summary>
    public class TimeBoxedEvaluatorCollection : IDisposable
    {
        /// <summary>
        /// NLog static instance
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TimeBoxedEvaluatorCollection));

        /// <summary>
        /// Sets when a single evaluator, or the whole run, is logged as slow; it only produces
        /// warnings and never cuts evaluation short.
        /// </summary>
        private const long GlobalWarnTimeoutMilliseconds = 10000;
        private readonly string _ruleId;
        /// <summary>
        /// The raw millisecond settings are kept next to the TimeSpans because the public Evaluate
        /// checks them for zero or negative to skip the token altogether.
        /// </summary>
        private int _ruleDeadlineMs;
        private int _probeAnalysisRuleDeadlineMs;
        private TimeSpan _ruleDeadline;
        private TimeSpan _probeAnalysisRuleDeadline;
        private readonly List<IProtectEvaluator> _evaluators;
        private readonly IStopwatchWrapFactory _stopwatchWrapFactory;
        private readonly IConfiguration _configuration;
        
        /// <summary>
        /// Initializes a new <see cref="TimeBoxedEvaluatorCollection"/> instance<br />
        /// </summary>
        public TimeBoxedEvaluatorCollection(IConfiguration configuration,
                                            IStopwatchWrapFactory stopwatchWrapFactory,
                                            string ruleId,
                                            List<IProtectEvaluator> evaluators)
        {
            _configuration = configuration;
            _ruleId = ruleId;
            Configure(configuration);
            _evaluators = evaluators;
            _stopwatchWrapFactory = stopwatchWrapFactory;
            // The event handler keeps this instance reachable from the configuration until Dispose
            // unsubscribes it.
            _configuration.ConfigChanged += OnConfigChanged;
        }
        
        /// <summary>
        /// Configure the total rule deadlines.
        /// </summary>
        /// <param name="configuration">Configuration to read values from</param>
        private void Configure(IConfiguration configuration)
        {
            _ruleDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_total_rule_deadline_ms");
            // A zero or negative setting means no limit, so TimeSpan.MaxValue is stored. Evaluate
            // never builds a token source from that value, because it checks the raw setting
            // first.
            _ruleDeadline = _ruleDeadlineMs <= 0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(_ruleDeadlineMs);
            _probeAnalysisRuleDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_probe_analysis_total_rule_deadline_ms");
            _probeAnalysisRuleDeadline =  _probeAnalysisRuleDeadlineMs <= 0 ? TimeSpan.MaxValue : TimeSpan.FromMilliseconds(_probeAnalysisRuleDeadlineMs);
        }

        /// <summary>
        /// Event handler for any changes that affect the search interval
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only the two total-rule deadline keys cause a reread; other changes leave the
            // deadlines untouched.
            if (e.ChangedContainsAny("agent.dotnet.protect_searchers_total_rule_deadline_ms") ||
                e.ChangedContainsAny("agent.dotnet.protect_searchers_probe_analysis_total_rule_deadline_ms"))
            {
                Configure(_configuration);
            }
        }

        /// <summary>
        /// Evaluate a value under a total rule deadline
        /// </summary>
        /// <param name="value">The value to evaluate</param>
        /// <param name="result">Result subject for input value. This <see cref="SignatureEvaluationResult"/> instance is mutated by the evaluators.</param>
        /// <param name="isProbeAnalysis">True when IAST is running in probe analysis mode</param>
        public void Evaluate(string value, SignatureEvaluationResult result, bool isProbeAnalysis = false)
        {
            // For example, in probe-analysis mode a setting of 0 runs with CancellationToken.None
            // and no limit. A setting of 250 cancels the token 250 ms after the source is created.
            var ruleDeadlineMs = isProbeAnalysis ? _probeAnalysisRuleDeadlineMs : _ruleDeadlineMs;
            if (ruleDeadlineMs <= 0)
            {
                Evaluate(value, result, CancellationToken.None, isProbeAnalysis);
                return;
            }

            var deadline = isProbeAnalysis ? _probeAnalysisRuleDeadline : _ruleDeadline;
            // The using declaration disposes the source when this method returns, after the
            // private Evaluate has finished.
            using var cts = new CancellationTokenSource(deadline);
            Evaluate(value, result, cts.Token, isProbeAnalysis);
        }

        /// <summary>
        /// Evaluate a value under a cancellation token
        /// </summary>
        private void Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken, bool isProbeAnalysis)
        {
            long totalTime = 0;
            IStopwatchWrap overallStopwatch = _stopwatchWrapFactory.StartNew();
            // Cancellation is checked only between evaluators, so an evaluator already running
            // past the deadline continues unless it watches the token itself. A null list is
            // treated as empty.
            for (int i = 0; !cancelToken.IsCancellationRequested && _evaluators != null && i < _evaluators.Count; i++)
            {
                IProtectEvaluator evaluator = _evaluators[i];
                bool shouldStop;
                var eval = evaluator;
                // The stopwatch reading taken before this evaluator runs gives its own duration as
                // a difference afterward.
                long elapsed = overallStopwatch.ElapsedMilliseconds;
                try
                {
                    shouldStop = evaluator.Evaluate(value, result, cancelToken);
                }
                catch (Exception e)
                {
                    string msg() => $"Problem invoking evaluator '{eval.Id}' on value '{value}' for {_ruleId}. Error:{e}";
                    Logger.Debug(msg);
                    // An evaluator that throws is treated as not asking to stop, so the evaluators
                    // after it still run.
                    shouldStop = false;
                }
                long duration = overallStopwatch.ElapsedMilliseconds - elapsed;
                if (duration > GlobalWarnTimeoutMilliseconds)
                {
                    Logger.Warn(
                        $"Evaluator '{evaluator.Id}' for rule id '{_ruleId}' took {duration}ms to execute, " +
                        $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                        $"The string being evaluated was {value.Length} in length.");
                }

                // A true return ends the loop early and skips the evaluators later in the list.
                if (shouldStop)
                {
                    break;
                }
            }

            totalTime = overallStopwatch.ElapsedMilliseconds;

            if (totalTime > GlobalWarnTimeoutMilliseconds)
            {
                Logger.Warn(
                    $"Evaluators for rule id '{_ruleId}' took {totalTime}ms to execute, " +
                    $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                    $"The string being evaluated was {value.Length} in length.");
            }
        }

        /// <summary>
        /// Unsubscribe from configuration changes
        /// </summary>
        public void Dispose()
        {
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
