using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Services.Exceptions
{
	/// <summary>
	/// The one buffer between the NLog exception telemetry target, which queues reports as
	/// exceptions are logged, and the processing server that takes them. At most
	/// <see cref="Capacity"/> reports wait; a report queued beyond that is dropped.
	/// </summary>
	public class ExceptionsFromNLogBuffer : IExceptionsFromNLogBuffer
	{
		public const int Capacity = 100;

		public static ExceptionsFromNLogBuffer Current { get; } = new ExceptionsFromNLogBuffer();

		private readonly ConcurrentQueue<ExceptionReport> _reports = new ConcurrentQueue<ExceptionReport>();
		private readonly SemaphoreSlim _available = new SemaphoreSlim(0);

		public event EventHandler ReportDropped;

		public void QueueReport(ExceptionReport report)
		{
			if (_reports.Count >= Capacity)
			{
				ReportDropped?.Invoke(this, EventArgs.Empty);
				return;
			}

			_reports.Enqueue(report);
			_available.Release();
		}

		public ExceptionReport TakeReportBlocking(CancellationToken cancellationToken = default)
		{
			_available.Wait(cancellationToken);
			_reports.TryDequeue(out var report);
			return report;
		}

		public async Task<ExceptionReport> TakeReport(CancellationToken cancellationToken = default)
		{
			await _available.WaitAsync(cancellationToken);
			_reports.TryDequeue(out var report);
			return report;
		}
	}
}
