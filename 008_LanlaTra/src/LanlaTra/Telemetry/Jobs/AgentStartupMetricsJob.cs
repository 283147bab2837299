/*
 * Runs once in the background, polling the startup-metrics fetcher until all three timings are
 * valid or 20 attempts have been made, and waits DelayTime between attempts. Every non-null
 * result, even a partial one, is passed to the tracker. The tracker therefore sees the timings
 * fill in over successive polls. When polling finishes, the job asks its context to suppress
 * further execution.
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
		/// With the default of 15 seconds, 20 attempts span 19 waits, about 4 minutes 45 seconds
		/// before the job gives up.
		/// </summary>
		public TimeSpan DelayTime { get; set; } = TimeSpan.FromSeconds(15);

		public AgentStartupMetricsJob(
			IAgentStartupMetricsFetcher agentStartupMetricsFetcher,
			IAgentStartupMetricTracker agentStartupMetricTracker)
		{
			_agentStartupMetricsFetcher = agentStartupMetricsFetcher;
			_agentStartupMetricTracker = agentStartupMetricTracker;
		}

		protected override async Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			const int maxAttempts = 20;

			var attempts = 0;
			bool allMetricsArePresentAndValid = false;
			do
			{
				++attempts;

				var startupTimings = _agentStartupMetricsFetcher.FetchMetrics();
				if (startupTimings is null)
				{
					Logger.Debug(() => "Metrics are invalid, unable to process the metrics");
				}
				else
				{
					allMetricsArePresentAndValid = startupTimings.ValidProfilerStartupTime
						&& startupTimings.ValidSensorInitializationTime
						&& startupTimings.ValidFirstRequestTime;

					_agentStartupMetricTracker.UpdateMetrics(startupTimings);
				}

				if (attempts >= maxAttempts || allMetricsArePresentAndValid)
				{
					Logger.Debug($"Suspending Job, allMetricsValid: {allMetricsArePresentAndValid}, attempts: {attempts} (maxAttempts: {maxAttempts})");
					jobContext.SuppressFurtherExecution();

					break;
				}

				// Cancellation during the wait ends the delay with an exception, so the method
				// exits without suppressing further execution.
				await Task.Delay(DelayTime, cancellationToken).ConfigureAwait(false);
			} while (!cancellationToken.IsCancellationRequested && !jobContext.IsFurtherExecutionSuppressed);
		}
	}
}
