/*
 * Runs one rule's evaluators in list order against a single input, all sharing one result object
 * and one cancellation deadline for the whole rule. The deadline is read from configuration at
 * construction and read again whenever a ConfigChanged event names that setting. Each evaluator
 * receives the token. The loop stops on cancellation, at the first evaluator that returns true, or
 * at the end of the list. Evaluator exceptions are logged and skipped, and slow evaluators and
 * slow totals are logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Wrappers;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public class TimeBoxedEvaluatorCollection
    {
        private const long GlobalWarnTimeoutMilliseconds = 10000;
        private readonly string _ruleId;
        /// <summary>
        /// Kept alongside _ruleDeadline because Evaluate branches on the raw value; zero or
        /// negative means no deadline.
        /// </summary>
        private int _ruleDeadlineMs;
        private TimeSpan _ruleDeadline;
        private readonly List<IProtectEvaluator> _evaluators;
        private readonly IStopwatchFactory _stopwatchFactory;
        private readonly IConfiguration _configuration;

        public TimeBoxedEvaluatorCollection(
            IConfiguration configuration,
            IStopwatchFactory stopwatchFactory, 
            string ruleId, 
            List<IProtectEvaluator> evaluators)
        {
            _configuration = configuration;
            _stopwatchFactory = stopwatchFactory;
            _evaluators = evaluators;
            _ruleId = ruleId;
            Configure(configuration);
            // The subscription lets configuration changes reach this object and keeps it
            // referenced by the configuration's event.
            _configuration.ConfigChanged += ConfigChanged;
        }

        private void Configure(IConfiguration configuration)
        {
            _ruleDeadlineMs = configuration.GetIntValue("agent.dotnet.protect_searchers_total_rule_deadline_ms");
            // For non-positive settings Evaluate checks _ruleDeadlineMs and uses
            // CancellationToken.None, so TimeSpan.MaxValue is never passed to a
            // CancellationTokenSource.
            _ruleDeadline = _ruleDeadlineMs <= 0
                ? TimeSpan.MaxValue
                : TimeSpan.FromMilliseconds(_ruleDeadlineMs);
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Other configuration changes leave the current deadline untouched.
            if (e.ChangedContainsAny(new[] { "agent.dotnet.protect_searchers_total_rule_deadline_ms" }))
            {
                Configure(_configuration);
            }
        }

        public void Evaluate(string value, SignatureEvaluationResult result)
        {
            if (_ruleDeadlineMs <= 0)
            {
                // Without a deadline, evaluation stops only when the threshold is reached or the
                // list is exhausted.
                Evaluate(value, result, CancellationToken.None);
                return;
            }

            // The source cancels itself once the deadline passes, for example after 200 ms.
            // Evaluators that check the token then return false, and this loop breaks before the
            // next evaluator; disposing the source afterwards releases its timer.
            using (var cancelTokenSource = new CancellationTokenSource(_ruleDeadline))
            {
                Evaluate(value, result, cancelTokenSource.Token);
            }
        }

        private void Evaluate(string value, SignatureEvaluationResult result, CancellationToken cancelToken)
        {
            var stopwatch = _stopwatchFactory.StartNew();
            bool returnEarly = false;

            // Stop at the first evaluator that reports the attack threshold was reached.
            for (int i = 0; _evaluators != null && i < _evaluators.Count; i++)
            {
                if (cancelToken.IsCancellationRequested)
                {
                    break;
                }

                var evaluator = _evaluators[i];
                var startTime = stopwatch.ElapsedMilliseconds;

                try
                {
                    // result will be updated if the evaluator finds some match.
                    returnEarly = evaluator.Evaluate(value, result, cancelToken);
                }
                catch (Exception e)
                {
                    // The failed assignment leaves returnEarly at its previous value, which must
                    // be false because a true value would already have ended the loop.
                    Logging.LogDebug(() => $"Problem invoking evaluator '{evaluator.Id}' on value '{value}' for {_ruleId}. Error:{e}");
                }

                var exectionTime = stopwatch.ElapsedMilliseconds - startTime;
                // This check runs only after the evaluator has finished, so it reports slowness
                // but never interrupts an evaluator.
                if (exectionTime > GlobalWarnTimeoutMilliseconds)
                {
                    Logging.LogWarning(
                        $"Evaluator '{evaluator.Id}' for rule id '{_ruleId}' took {exectionTime}ms to execute, " +
                        $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                        $"The string being evaluated was {value.Length} in length.");
                }

                if (returnEarly)
                {
                    break;
                }
            }

            // The total includes time spent in evaluators that threw, so it can pass the limit
            // even when no single evaluator did.
            var totalTime = stopwatch.ElapsedMilliseconds;
            if (totalTime > GlobalWarnTimeoutMilliseconds)
            {
                Logging.LogWarning(
                    $"Evaluators for rule id '{_ruleId}' took {totalTime}ms to execute, " +
                    $"which was greater than the allowed {GlobalWarnTimeoutMilliseconds}ms. " +
                    $"The string being evaluated was {value.Length} in length.");
            }
        }
    }
}
