/*
 * Runs once in the background and polls the startup metrics fetcher until all three timings are
 * valid or 20 attempts have been made. Each non-null result goes to the tracker, even if only some
 * of its timings are valid. Attempts are DelayTime apart, 15 seconds by default, so the defaults
 * give at most 19 waits, about 285 seconds. Once it stops, it suppresses further execution of the
 * job.
 */
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Telemetry.Data.Counters.Implementations;
using DalteNo.Telemetry.Metrics.Counters;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Telemetry.StartupMetrics
{
    public class AgentStartupMetricsJob : OneTimeBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AgentStartupMetricsJob");

        private readonly IAgentStartupMetricsFetcher _agentStartupMetricsFetcher;
        private readonly IAgentStartupMetricTracker _agentStartupMetricTracker;

        public AgentStartupMetricsJob(IAgentStartupMetricsFetcher agentStartupMetricsFetcher, IAgentStartupMetricTracker agentStartupMetricTracker)
        {
            _agentStartupMetricsFetcher = agentStartupMetricsFetcher;
            _agentStartupMetricTracker = agentStartupMetricTracker;
        }

        //The Profiler can not accuratre measure FirstRequestTime until there has been a request
        public TimeSpan DelayTime { get; set; } = TimeSpan.FromSeconds(15);

        public override string Name { get; } = "AgentStartupMetricsJob";

        protected override async Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            var attempt = 0;
            var maxAttempts = 20;
            var allMetricsValid = false;

            // The loop also ends when cancellation is requested or execution has already been
            // suppressed; cancellation during the delay makes Task.Delay throw.
            while (!cancellationToken.IsCancellationRequested && !jobContext.IsFurtherExecutionSuppressed)
            {
                attempt++;
                var startupTimings = _agentStartupMetricsFetcher.FetchMetrics();

                if (startupTimings == null)
                {
                    Logger.Debug(() => "Metrics are invalid, unable to process the metrics");
                }
                else
                {
                    // A null fetch leaves this false, because a true value would already have
                    // ended the loop.
                    allMetricsValid = startupTimings.ValidProfilerStartupTime
                                         && startupTimings.ValidSensorInitializationTime
                                         && startupTimings.ValidFirstRequestTime;

                    _agentStartupMetricTracker.UpdateMetrics(startupTimings);
                }

                // The check comes after the fetch, so the 20th attempt is still processed before
                // the job stops, valid or not.
                if (attempt >= maxAttempts || allMetricsValid == true)
                {
                    Logger.Debug($"Suspending Job, allMetricsValid: {allMetricsValid}, attempts: {attempt} (maxAttempts: {maxAttempts})");
                    jobContext.SuppressFurtherExecution();
                    break;
                }

                await Task.Delay(DelayTime, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
