/*
 * A one-time background job that polls the startup metrics fetcher until all three startup timings
 * are valid or an attempt cap is reached. Each non-null result is passed to the tracker. DelayTime
 * is the pause between attempts; it is settable and defaults to 15 seconds. When the job stops by
 * itself, it tells its context to suppress any further execution.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Metrics.Counters.Implementations;
using NLog;

namespace LanlaTra.Telemetry.Jobs
{
    public class AgentStartupMetricsJob : OneTimeBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AgentStartupMetricsJob));

        private readonly IAgentStartupMetricsFetcher _agentStartupMetricsFetcher;
        private readonly IAgentStartupMetricTracker _agentStartupMetricTracker;

        public override string Name { get; } = nameof(AgentStartupMetricsJob);
        /// <summary>
        /// Public and settable, so the pause between polls can be changed from outside.
        /// </summary>
        public TimeSpan DelayTime { get; set; } = TimeSpan.FromSeconds(15);

        public AgentStartupMetricsJob(IAgentStartupMetricsFetcher agentStartupMetricsFetcher, IAgentStartupMetricTracker agentStartupMetricTracker)
        {
            _agentStartupMetricsFetcher = agentStartupMetricsFetcher;
            _agentStartupMetricTracker = agentStartupMetricTracker;
        }

        protected override async Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            var runAttempts = 0;
            // At the default delay, the 19 pauses between 20 attempts add up to 285 seconds.
            const int maxAttempts = 20; // 5 minutes
            var allMetricsValid = false;
            
            while (runAttempts < maxAttempts && allMetricsValid == false)
            {
                runAttempts++;

                var fetchedStartupTimings = _agentStartupMetricsFetcher.FetchMetrics();

                if (fetchedStartupTimings == null)
                {
                    Logger.Debug("Metrics are invalid, unable to process the metrics");
                }
                else
                {
                    allMetricsValid =
                        fetchedStartupTimings.ValidProfilerStartupTime &&
                        fetchedStartupTimings.ValidSensorInitializationTime &&
                        fetchedStartupTimings.ValidFirstRequestTime;

                    // Partial results are also sent to the tracker, so it may be updated several
                    // times as more timings become valid.
                    _agentStartupMetricTracker.UpdateMetrics(fetchedStartupTimings);
                }

                // Checked before the delay, so the job does not wait after the final attempt or
                // after success.
                if (runAttempts >= maxAttempts || allMetricsValid)
                {
                    Logger.Debug($"Suspending Job, allMetricsValid: {allMetricsValid}, attempts: {runAttempts} (maxAttempts: {maxAttempts})");
                    jobContext.SuppressFurtherExecution();
                    break;
                }
                
                // If the token is cancelled, Task.Delay throws TaskCanceledException. That ends
                // the job without calling SuppressFurtherExecution.
                await Task.Delay(DelayTime, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
