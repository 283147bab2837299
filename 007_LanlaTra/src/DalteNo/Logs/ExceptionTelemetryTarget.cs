/*
 * An NLog target that turns each logged exception into an ExceptionReport and passes it to
 * QueueExceptionReportFromNlogServer for later telemetry submission. Events without an exception,
 * and HTTP request or cancellation exceptions, are skipped.
 */
using System;
using System.Net.Http;
using DalteNo.Processing;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Models;
using NLog;
using NLog.Targets;

namespace DalteNo.Logs
{
	[Target("telrario-exception-telemetry-target")]
	public class ExceptionTelemetryTarget : NLog.Targets.Target
	{
		public const string TargetName = "telrario-exception-telemetry-target";

		public ExceptionTelemetryTarget() : base()
		{
			this.OptimizeBufferReuse = true;
		}

		protected override void Write(LogEventInfo logEvent)
		{
			if (logEvent.Exception == null)
			{
				return;
			}

			var ex = logEvent.Exception;
			// The `is` checks also match derived types such as TaskCanceledException, so those
			// failures never become telemetry reports.
			if (ex is HttpRequestException ||
			    ex is OperationCanceledException)
			{
				return;
			}

			// If no queue server instance exists yet, the report is discarded without notice.
			QueueExceptionReportFromNlogServer.AddReportFromNLog(new ExceptionReport()
			{
				ExceptionMessage = logEvent.Exception.Message,
				ExceptionStack = logEvent.Exception.StackTrace,
				ExceptionType = logEvent.Exception.GetType().ToString(),
				LogLevel = logEvent.Level.ToString(),
				LoggerName = logEvent.LoggerName,
				LogMessage = logEvent.FormattedMessage,
				Timestamp = DateTimeOffset.Now,
			});

			Logging.LogVerbose($"{nameof(ExceptionTelemetryTarget)}: Queueing up telemetry log event for {logEvent.Exception}");
		}

	}
}
