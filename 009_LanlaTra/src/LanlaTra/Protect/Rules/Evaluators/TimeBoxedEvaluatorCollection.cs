/*
 * Runs a fixed, ordered list of protect evaluators over one string under an optional overall time
 * budget read from configuration. The budget is reloaded whenever the deadline setting changes.
 * Evaluate turns it into a cancellation token that each evaluator receives and that is checked
 * before each one starts. Evaluators share one result object, and the run stops at the first
 * evaluator that reports its threshold met. Evaluator exceptions are logged and skipped, and slow
 * evaluators or slow runs are logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;

namespace LanlaTra.Protect.Rules.Evaluators
{
    public class TimeBoxedEvaluatorCollection
    {
        /// <summary>
        /// Anchor for the minimum search time for a collection of evaluators.
        /// </summary>
        private const long MinCollectionMatchDurationMilliseconds = 1000 * 10;

        private readonly string ruleId;

        /// <summary>
        /// Zero or negative values turn the time budget off.
        /// </summary>
        private int timeOutMs;
        private TimeSpan totalEvaluatorsDeadline;

        private readonly List<IProtectEvaluator> evaluators;
        private readonly IStopwatchFactory stopwatchFactory;
        private readonly IConfiguration configuration;

        public TimeBoxedEvaluatorCollection(
            IConfiguration configuration,
            IStopwatchFactory stopwatchFactory,
            string ruleId,
            List<IProtectEvaluator> evaluators)
        {
            this.configuration = configuration;
            this.stopwatchFactory = stopwatchFactory;
            this.evaluators = evaluators;
            this.ruleId = ruleId;

            ReloadFromConfig(configuration);
            // Subscribing lets later deadline changes take effect without rebuilding the
            // collection.
            this.configuration.ConfigChanged += ConfigurationOnConfigChanged;
        }

        private void ReloadFromConfig(IConfiguration config)
        {
            timeOutMs = config.GetIntValue("agent.dotnet.protect_searchers_total_rule_deadline_ms");
            // For example, a setting of 250 gives a 250 ms deadline, while 0 or a negative value
            // gives TimeSpan.MaxValue, which Evaluate never passes to a token source.
            totalEvaluatorsDeadline = timeOutMs > 0
                                   ? TimeSpan.FromMilliseconds(timeOutMs)
                                   : TimeSpan.MaxValue;
        }

        private void ConfigurationOnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("agent.dotnet.protect_searchers_total_rule_deadline_ms"))
            {
                ReloadFromConfig(configuration);
            }
        }

        public void Evaluate(string value, SignatureEvaluationResult result)
        {
            // With no budget, CancellationToken.None is used, so evaluators run to completion.
            if (timeOutMs <= 0)
            {
                Evaluate(value, result, CancellationToken.None);
            }
            else
            {
                // The token source starts its timer here, so the budget counts from this call, and
                // disposing the source afterwards releases that timer.
                using (var tokenSource = new CancellationTokenSource(totalEvaluatorsDeadline))
                {
                    Evaluate(value, result, tokenSource.Token);
                }
            }
        }

        private void Evaluate(
            string value,
            SignatureEvaluationResult result,
            CancellationToken cancellationToken)
        {
            var stopwatch = stopwatchFactory.StartNew();
            bool hasThresholdMet = false;
            // Evaluators run in list order, and earlier ones fill the shared result before later
            // ones read it.
            for (int i = 0; evaluators != null && i < evaluators.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                IProtectEvaluator protectEvaluator = evaluators[i];
                long evaluatorStartMs = stopwatch.ElapsedMilliseconds;
                try
                {
                    hasThresholdMet = protectEvaluator.Evaluate(
                        value,
                        result,
                        cancellationToken);
                }
                catch (Exception e)
                {
                    Logging.LogDebug(() => $"Problem invoking evaluator '{protectEvaluator.Id}' on value '{value}' for {ruleId}. Error:{e}");
                }

                long evaluatorEndMs = stopwatch.ElapsedMilliseconds;
                long evaluatorElapsedMs = evaluatorEndMs - evaluatorStartMs;
                if (evaluatorElapsedMs > MinCollectionMatchDurationMilliseconds)
                {
                    Logging.LogWarning($"Evaluator '{protectEvaluator.Id}' for rule id '{ruleId}' took {evaluatorElapsedMs}ms to execute, " +
                                       $"which was greater than the allowed {MinCollectionMatchDurationMilliseconds}ms. " +
                                       $"The string being evaluated was {value.Length} in length.");
                }

                if (hasThresholdMet)
                {
                    break;
                }
            }

            long totalElapsedMs = stopwatch.ElapsedMilliseconds;
            // The total covers all evaluators that ran, so this warning can fire even when no
            // single evaluator went over the limit.
            if (totalElapsedMs > MinCollectionMatchDurationMilliseconds)
            {
                Logging.LogWarning($"Evaluators for rule id '{ruleId}' took {totalElapsedMs}ms to execute, " +
                                   $"which was greater than the allowed {MinCollectionMatchDurationMilliseconds}ms. " +
                                   $"The string being evaluated was {value.Length} in length.");
            }
        }
    }
}
