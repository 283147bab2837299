/*
 * Producer-consumer buffer: QueueReport adds reports, TakeReportBlocking waits for one, and
 * ReportDropped signals that a report was discarded.
 */
using System;
using System.Threading;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry.Services.Exceptions
{
	public interface IExceptionsFromNLogBuffer
	{
		event EventHandler ReportDropped;

		void QueueReport(ExceptionReport report);

		ExceptionReport TakeReportBlocking(CancellationToken cancellationToken = default);
	}
}
