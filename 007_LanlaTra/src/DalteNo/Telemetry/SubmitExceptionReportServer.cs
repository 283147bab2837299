/*
 * Drains the shared exception report collector and submits the reports in batches through
 * ITelemetryService. Process collects the dynamic tags once, then waits for a first report. It
 * gives more reports 30 seconds to gather, sends that batch, and afterwards sends whatever has
 * accumulated every three hours. Every report gets the same common tags, and the collector's
 * duplicate cache is cleared after each drain that is sent. A permanent error, or any other
 * exception in the loop, shuts the server down and disables queuing in the collector.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;
using DalteNo.Telemetry.Metrics.Counters.Implementations;
using DalteNo.Telemetry.Models;
using DalteNo.Wrappers;
using NLog;
using DalteNo.Telemetry.Data.Counters.Implementations;

namespace DalteNo.Telemetry
{
	public class SubmitExceptionReportServer : IProcessingServer
	{
		public string Name => "SubmitExceptionReportServer";

		public static int InitialWait => (int)TimeSpan.FromSeconds(30).TotalMilliseconds;

		private readonly int _reportingPeriod = (int)TimeSpan.FromHours(3).TotalMilliseconds;

		private readonly IExceptionReportCollector _exceptionReportCollector;

		private readonly ITelemetryService _telemetryService;

		private readonly IStatusReportDynamicTags _dynamicTags;

		private readonly ITaskWrap _taskWrap;

		private readonly ExceptionReportCounters.Dropped _droppedReportCount;

		private readonly ExceptionReportCounters.Sent _sentReportCount;
		private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(SubmitExceptionReportServer));

		public SubmitExceptionReportServer(
			IExceptionReportCollector exceptionReportCollector,
			ITelemetryService telemetryService,
			IStatusReportDynamicTags dynamicTags,
			ITaskWrap taskWrap,
			ExceptionReportCounters.Dropped droppedReportCount,
			ExceptionReportCounters.Sent sentReportCount)
		{
			_exceptionReportCollector = exceptionReportCollector;
			_telemetryService = telemetryService;
			_dynamicTags = dynamicTags;
			_taskWrap = taskWrap;
			_droppedReportCount = droppedReportCount;
			_sentReportCount = sentReportCount;
		}

		public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
		{
			var commonTags = new Dictionary<string, string>
			{
				{"reportVersion", "v1" }
			};
			// Dictionary.Add throws if a dynamic tag reuses the key reportVersion. This runs
			// before the try, so such an exception escapes Process.
			var tags = await _dynamicTags.GetTags(cancellationToken, TimeSpan.FromSeconds(10));
			foreach (var keyValuePair in tags)
			{
				commonTags.Add(keyValuePair.Key, keyValuePair.Value);
			}

			try
			{
				ExceptionReport firstReport = null;
				List<ExceptionReport> reports;

				// The timeout of int.MaxValue milliseconds is about 24.8 days, so nothing is sent
				// until at least one exception has been logged.
				if (_exceptionReportCollector.TryTake(out firstReport, int.MaxValue, cancellationToken))
				{
					// The 30-second pause lets reports logged right after the first one join the
					// initial batch.
					await _taskWrap.Delay(InitialWait);
					reports = GetQueuedExceptionReports(commonTags, cancellationToken);
					_exceptionReportCollector.ClearDuplicateCache();
					// The first report gets the same common tags as the rest of the batch.
					foreach (var pair in commonTags)
					{
						firstReport.ExtraTags.Add(pair);
					}
					reports.Insert(0, firstReport);
					await SendExceptionReports(reports, cancellationToken, false);
				}

				// Later batches are sent, and the duplicate cache cleared, only when the
				// three-hour wait has gathered at least one report.
				while (!cancellationToken.IsCancellationRequested)
				{
					await _taskWrap.Delay(_reportingPeriod);
					reports = GetQueuedExceptionReports(commonTags, cancellationToken);
					if (reports.Count > 0)
					{
						_exceptionReportCollector.ClearDuplicateCache();
						await SendExceptionReports(reports, cancellationToken, false);
					}
				}
			}
			catch (Exception e)
			{
				// Reached by the ApplicationException from a permanent submission error or by any
				// other exception in the loop. Process then returns, and no further batches are
				// sent.
				Logger.Trace(e, "An error occurred during error report submission. No more reports will be submitted.");
				processingServerContext.ShutdownProcessingServer();
				_exceptionReportCollector.DisableQueuing();
			}
		}

		private List<ExceptionReport> GetQueuedExceptionReports(
			IDictionary<string, string> commonTags, CancellationToken cancellationToken = default)
		{
			var returnList = new List<ExceptionReport>();

			// The loop keeps draining until the collector yields nothing for 30 ms, so a steady
			// stream of reports keeps it going.
			while (_exceptionReportCollector.TryTake(out var report, millisecondsTimeout: 30, cancellationToken))
			{
				foreach (var pair in commonTags)
				{
					report.ExtraTags.Add(pair);
				}

				returnList.Add(report);
			}


			return returnList;
		}

		private async Task SendExceptionReports(List<ExceptionReport> reports, CancellationToken cancellationToken, bool retry)
		{
			var result = await _telemetryService.SubmitExceptionReports(reports, cancellationToken);
			Logger.Trace($"Submitted {reports.Count} error reports. Retry = {retry}. Got {result}.");

			switch (result)
			{
				// The whole batch is counted as dropped, and the throw then stops Process from
				// submitting anything more.
				case TelemetrySubmissionResult.PermanentError:
					_droppedReportCount.Increment(reports.Count);
					throw new ApplicationException(
						$"A permanent error occurred during error report submission. Dropping {reports.Count} reports.");
				// Retries once after 60 seconds. The nested call passes retry as true, so a second
				// transient error drops the batch instead of recursing again.
				case TelemetrySubmissionResult.TransientError when !retry:
					Logger.Trace("A transient error occurred during telemetry submission. Sleeping 60 seconds before trying again. ");
					await _taskWrap.Delay(60 * 1000);
					await SendExceptionReports(reports, cancellationToken, retry: true);
					break;
				case TelemetrySubmissionResult.TransientError:
					_droppedReportCount.Increment(reports.Count);
					Logger.Trace($"A transient error occurred during telemetry submission. Dropping {reports.Count} reports.");
					break;
				case TelemetrySubmissionResult.Success:
					_sentReportCount.Increment(reports.Count);
					break;
			}
		}
	}
}
