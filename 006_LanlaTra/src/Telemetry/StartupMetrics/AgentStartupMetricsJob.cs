/*
 * Runs once in the background to poll the fetcher for startup timings, passing each non-null
 * result to the tracker. Polling stops once all three timings are valid or after 20 attempts, and
 * the job then suppresses further execution. Between attempts it waits DelayTime. Cancellation or
 * an already suppressed context also ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;
using DalteNo.Telemetry.Data.Counters.Implementations;
using NLog;
using NLogManager = DalteNo.Logs.NLogManager;

namespace LanlaTra.Telemetry.StartupMetrics
{
    public class AgentStartupMetricsJob : OneTimeBackgroundJob
    {
        private readonly IAgentStartupMetricsFetcher _agentStartupMetricsFetcher;
        private readonly IAgentStartupMetricTracker _agentStartupMetricTracker;
        static readonly ILogger Logger = NLogManager.CreateLogger("AgentStartupMetricsJob");

        public override string Name { get; } = "AgentStartupMetricsJob";
        /// <summary>
        /// With the defaults, 20 attempts have 19 waits between them, about 19 × 15 = 285 seconds,
        /// before the job gives up.
        /// </summary>
        public TimeSpan DelayTime { get; set; } = TimeSpan.FromSeconds(15);

        public AgentStartupMetricsJob(IAgentStartupMetricsFetcher agentStartupMetricsFetcher, IAgentStartupMetricTracker agentStartupMetricTracker)
        {
            _agentStartupMetricsFetcher = agentStartupMetricsFetcher;
            _agentStartupMetricTracker = agentStartupMetricTracker;
        }
        protected override async Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            int attempts = 0;
            int maxAttempts = 20;
            bool allMetricsValid = false;

            while (!cancellationToken.IsCancellationRequested && !jobContext.IsFurtherExecutionSuppressed)
            {
                attempts++;

                var metrics = _agentStartupMetricsFetcher.FetchMetrics();

                if (metrics == null)
                {
                    Logger.Debug(() => $"Metrics are invalid, unable to process the metrics");
                }
                else
                {
                    // The flag is recomputed only for non-null results. A null fetch keeps the
                    // previous value, which must be false, since true exits the loop.
                    allMetricsValid = metrics.ValidProfilerStartupTime && metrics.ValidSensorInitializationTime && metrics.ValidFirstRequestTime;
                    // The tracker is updated even when only some timings are valid, so it always
                    // holds the latest values.
                    _agentStartupMetricTracker.UpdateMetrics(metrics);
                }

                // On the 20th attempt the job stops even if some timings are still invalid.
                if (attempts >= maxAttempts || allMetricsValid)
                {
                    Logger.Debug($"Suspending Job, {nameof(allMetricsValid)}: {allMetricsValid}, {nameof(attempts)}: {attempts} ({nameof(maxAttempts)}: {maxAttempts})");

                    // Marks the context, which the while condition also checks. The break exits at
                    // once, without another delay.
                    jobContext.SuppressFurtherExecution();
                    break;
                }

                // When cancelled, Task.Delay throws TaskCanceledException, so the job ends by
                // exception instead of by the loop condition.
                await Task.Delay(DelayTime, cancellationToken);
            }
        }
    }
}
