/*
 * Background job that reads every metric counter on a three-hour interval and writes up to two
 * info-level summaries to the log. If the collection returns no counters, it asks the job context
 * to stop further runs and returns without logging at info level. The memory summary needs all
 * four GC keys to be present, while the uptime summary needs only its own key.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using NLog;
using DalteNo.Telemetry.Metrics;

namespace DalteNo.Telemetry.Data.Counters
{
	public class ReportCountersJob : IBackgroundJob
	{
		private readonly IMetricCounterCollection _counterCollection;
		public TimeSpan Interval { get; } = TimeSpan.FromHours(3);

		public string Name { get; } = "ReportCountersJob";

		private static readonly ILogger Logger = NLogManager.CreateLogger("ReportCountersJob");

		public ReportCountersJob(IMetricCounterCollection counterCollection)
		{
			_counterCollection = counterCollection;
		}

		public async Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
		{
			var counters = await _counterCollection.GetCounters(cancellationToken);

			if (!counters.Any()) // none need to be reported
			{
				Logger.Debug(() => "Failed to introspect for runtime information, the counters do not exist.");
				jobContext.SuppressFurtherExecution();
				return;
			}

			// The && chain short-circuits, so if any one of the four keys is missing, the whole
			// memory line is skipped.
			if (counters.TryGetValue("Service.Gc.Committed.Bytes.Current", out var currentCommitted) &&
			    counters.TryGetValue("Service.Gc.Reserved.Bytes.Current", out var currentReserved) &&
			    counters.TryGetValue("Service.Gc.Committed.Bytes.Maximum", out var maximumCommitted) &&
			    counters.TryGetValue("Service.Gc.Reserved.Bytes.Maximum", out var maximumReserved))
				Logger.Info(() => "Self-introspection .NET runtime report: " +
				                  $"{Math.Round(currentCommitted / 1048576, 2)}MB of memory is committed of {Math.Round(currentReserved / 1048576, 2)}MB reserved " +
				                  $"(peak: committed {Math.Round(maximumCommitted / 1048576, 2)}MB of {Math.Round(maximumReserved / 1048576, 2)}MB reserved).");

			// Math.Round with no digit count rounds to whole seconds, so an uptime of 3600.6 is
			// logged as 3601s.
			if (counters.TryGetValue("Process.Uptime.Seconds.Current", out var uptime))
				Logger.Info(() => "Self-introspection cpu report: " + $"Process uptime: {Math.Round(uptime)}s).");
		}
	}
}
