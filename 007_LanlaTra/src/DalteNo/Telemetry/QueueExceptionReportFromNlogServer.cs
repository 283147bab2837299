/*
 * Buffers exception reports from the NLog target in a bounded queue and moves them into the shared
 * IExceptionReportCollector on a processing-server loop. The most recently constructed instance is
 * kept in a static field, so the static AddReportFromNLog path can reach it. Reports arriving
 * before any instance is constructed are discarded. Producers never block: when the queue is full,
 * the report is dropped and the dropped counter is incremented.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;
using DalteNo.Telemetry.Metrics.Counters.Implementations;
using DalteNo.Telemetry.Models;
using DalteNo.Telemetry.Data.Counters.Implementations;

namespace DalteNo.Telemetry
{
	public class QueueExceptionReportFromNlogServer : IProcessingServer
	{
		public string Name => "QueueExceptionReportFromNlogServer";

		private const int MaxProducerQueueSize = 1000;

		private readonly IExceptionReportCollector _exceptionReportCollector;

		private readonly ExceptionReportCounters.Dropped _droppedReportCounter;

		/// <summary>
		/// The capacity is 1000, and TryAdd without a timeout fails at once instead of waiting when
		/// the queue is full.
		/// </summary>
		private readonly BlockingCollection<ExceptionReport> _nlogTargetQueue = new BlockingCollection<ExceptionReport>(MaxProducerQueueSize);

		private static QueueExceptionReportFromNlogServer _singleton;
		private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger(nameof(QueueExceptionReportFromNlogServer));

		public QueueExceptionReportFromNlogServer(
			IExceptionReportCollector exceptionReportCollector,
			ExceptionReportCounters.Dropped droppedReportCounter)
		{
			_exceptionReportCollector = exceptionReportCollector;
			_droppedReportCounter = droppedReportCounter;
			_singleton = this;
		}

		public static void AddReportFromNLog(ExceptionReport report)
		{
			var server = _singleton;
			if (server == null)
			{
				return;
			}
			server.ProcessReport(report);
		}

		public void ProcessReport(ExceptionReport report)
		{
			var success = _nlogTargetQueue.TryAdd(report);
			if (!success)
			{
				Logger.Trace("Exception report could not be queued for processing.");
				_droppedReportCounter.Increment();
			}
		}

		public Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				// Take blocks until a report arrives. On cancellation it throws
				// OperationCanceledException rather than returning, so the loop ends through that
				// exception.
				var report = _nlogTargetQueue.Take(cancellationToken);
				_exceptionReportCollector.Queue(report);
			}
			return Task.CompletedTask;
		}
	}
}
