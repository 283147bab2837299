using System;
using System.Net.Http;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Models;
using NLog;
using NLog.Common;
using NLog.Targets;

namespace DalteNo.Logs.Internal
{
	/// <summary>
	/// A NLog target which collects error logs from app and queues them up for a periodic call to the backend.
	/// </summary>
	[Target(TargetName)]
	public class ExceptionTelemetryTarget : Target
	{
		/// <summary>
		/// The ExceptionTelemetryTarget name.
		/// </summary>
		public const string TargetName = "telrario-exception-telemetry-target";

		/// <summary>
		/// Initializes a new instance of the <see cref="ExceptionTelemetryTarget"/> class.
		/// </summary>
		public ExceptionTelemetryTarget()
		{
			// Enables NLog's reuse of internal render buffers for this target.
			OptimizeBufferReuse = true;
		}

		/// <inheritdoc />
		protected override void Write(LogEventInfo logEvent)
		{
			while (logEvent.Exception != null)
			{
				var ex = logEvent.Exception;
				// Network failures and cancellations are not reported.
				if (ex is HttpRequestException ||
				    ex is OperationCanceledException ||
				    ex is OutOfMemoryException oomException && oomException is InsufficientMemoryException)
				{
					return;
				}

				// Only the outermost exception's message, stack and type are sent; inner
				// exceptions are not walked.
				ExceptionTelemetryBuffer.Current.QueueReport(new ExceptionReport
				{
					ExceptionMessage = logEvent.Exception.Message,
					ExceptionStack = logEvent.Exception.StackTrace,
					ExceptionType = logEvent.Exception.GetType().ToString(),
					LogLevel = logEvent.Level.ToString(),
					LoggerName = logEvent.LoggerName,
					LogMessage = logEvent.FormattedMessage,
					Timestamp = logEvent.TimeStamp
				});
				break;
			}
		}
	}
}
