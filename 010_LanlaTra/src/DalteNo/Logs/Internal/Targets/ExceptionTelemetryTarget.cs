/*
 * Turns qualifying log events into exception reports and queues them on an exceptions buffer; the
 * check that decides whether an event qualifies also supplies the exception placed in the report.
 */
using System;
using System.Collections.Generic;
using DalteNo.Telemetry.Models;
using DalteNo.Telemetry.Services.Exceptions;
using NLog;
using NLog.Targets;

namespace DalteNo.Logs.Internal.Targets
{
    [Target("telrario-exception-telemetry-target")]
    public partial class ExceptionTelemetryTarget : Target
    {
        public const string TargetName = "telrario-exception-telemetry-target";
        public const string TelemetryContextKey = "Telrario.CapturedTelemetryContext";

        /// <summary>
        /// The default is read from ExceptionsFromNLogBuffer.Current when the target is
        /// constructed, so a later change to that static value does not reach an existing target
        /// unless this property is set again.
        /// </summary>
        public IExceptionsFromNLogBuffer Current { get; set; } = ExceptionsFromNLogBuffer.Current;

        public ExceptionTelemetryTarget()
        {
            OptimizeBufferReuse = true;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            if (!ShouldSendException(logEvent, out var exception)) return;

            var loggerName = logEvent.LoggerName ?? "(unknown)";
            var exceptionReport = new ExceptionReport(loggerName, logEvent.FormattedMessage, exception);
            Current.QueueReport(exceptionReport);
        }

        /// <summary>
        /// Walks the exception depth-first: the exception itself, then its InnerException chain,
        /// then each entry of an AggregateException's InnerExceptions with its own nested
        /// exceptions; A wrapping B wrapping C yields A, B, C.
        /// </summary>
        private static IEnumerable<Exception> GetExceptionTree(Exception exception)
        {
            yield return exception;
            if (exception.InnerException != null)
            {
                foreach (var inner in GetExceptionTree(exception.InnerException))
                {
                    yield return inner;
                }
            }
            if (exception is AggregateException aggregateException)
            {
                foreach (var inner in aggregateException.InnerExceptions)
                {
                    foreach (var innerSub in GetExceptionTree(inner))
                    {
                        yield return innerSub;
                    }
                }
            }

        }

    }
}
