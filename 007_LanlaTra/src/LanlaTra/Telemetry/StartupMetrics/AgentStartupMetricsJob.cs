/*
 * Runs once in the background, repeatedly asking the fetcher for startup timings and passing each
 * non-null result to the tracker. It stops when all three timings report valid or after 20
 * attempts, then suppresses further execution of the job. Between attempts it waits DelayTime, and
 * cancellation or suppression from elsewhere also ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry.Data.Counters.Implementations;

namespace LanlaTra.Telemetry.StartupMetrics
{
    public class AgentStartupMetricsJob : OneTimeBackgroundJob
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AgentStartupMetricsJob));
        
        public override string Name { get; } = nameof(AgentStartupMetricsJob);
        
        /// <summary>
        /// With the 15 second default and 20 attempts, polling spans about 19 delays, roughly 285
        /// seconds plus fetch time.
        /// </summary>
        public TimeSpan DelayTime { get; set; } = TimeSpan.FromSeconds(15);
        
        private readonly IAgentStartupMetricsFetcher _agentStartupMetricsFetcher;
        private readonly IAgentStartupMetricTracker _agentStartupMetricTracker;

        public AgentStartupMetricsJob(IAgentStartupMetricsFetcher agentStartupMetricsFetcher, IAgentStartupMetricTracker agentStartupMetricTracker)
        {
            _agentStartupMetricsFetcher = agentStartupMetricsFetcher;
            _agentStartupMetricTracker = agentStartupMetricTracker;
        }

        protected override async Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            var attempts = 0;
            var maxAttempts = 20;
            var allMetricsValid = false;

            // Checked before each attempt, so a cancellation or a suppression set elsewhere ends
            // polling without another fetch.
            while (!cancellationToken.IsCancellationRequested && !jobContext.IsFurtherExecutionSuppressed)
            {
                attempts++;
                
                var agentStartupMetrics = _agentStartupMetricsFetcher.FetchMetrics();
                if (agentStartupMetrics is null)
                {
                    Logger.Debug(() => "Metrics are invalid, unable to process the metrics");
                }
                else
                {
                    allMetricsValid = agentStartupMetrics.ValidProfilerStartupTime && agentStartupMetrics.ValidSensorInitializationTime && agentStartupMetrics.ValidFirstRequestTime;
                    // Partially valid results are forwarded too, so the tracker sees the best data
                    // so far even if the attempt limit is reached.
                    _agentStartupMetricTracker.UpdateMetrics(agentStartupMetrics);
                }

                if (attempts >= maxAttempts || allMetricsValid)
                {
                    Logger.Debug($"Suspending Job, allMetricsValid: {allMetricsValid}, attempts: {attempts} (maxAttempts: {maxAttempts})");
                    jobContext.SuppressFurtherExecution();
                    break;
                }

                // Passing the token makes a cancellation during the wait throw
                // TaskCanceledException out of the job instead of returning to the loop check.
                await Task.Delay(DelayTime, cancellationToken);
            }
        }
    }
}
