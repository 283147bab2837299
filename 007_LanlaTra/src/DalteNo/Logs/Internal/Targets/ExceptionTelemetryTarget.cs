/*
 * Turns logged exceptions into exception reports queued on a buffer, unless a filter rules them
 * out. Write calls ShouldSendException. It rejects an event that has no exception, or whose
 * captured or ambient telemetry context is marked ignored. It also rejects the event when any
 * exception in the tree walked by GetExceptionTree matches a filtered type, HRESULT, stack-trace
 * text or full type name. One match anywhere in the tree suppresses the whole report. An event
 * that passes is reported with its logger name, formatted message and top-level exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using DalteNo.Telemetry.Models;
using DalteNo.Telemetry.Services.Exceptions;
using NLog;
using NLog.Targets;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Logs.Internal.Targets
{
    [Target(TargetName)]
    public class ExceptionTelemetryTarget : Target
    {
        public const string TargetName = "telrario-exception-telemetry-target";
        /// <summary>
        /// Property key under which a TelemetryLoggingContext may be attached to a log event;
        /// ShouldSendException reads it before it looks at the ambient context.
        /// </summary>
        public const string TelemetryContextKey = "Telrario.CapturedTelemetryContext";

        /// <summary>
        /// Exception reports will be recorded to the specified buffer.
        /// </summary>
        public IExceptionsFromNLogBuffer Current { get; set; } = ExceptionsFromNLogBuffer.Current;

        public ExceptionTelemetryTarget()
        {
            OptimizeBufferReuse = true;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            if (ShouldSendException(logEvent, out Exception? exception))
            {
                // A null logger name becomes "(unknown)"; the report carries the event's top-level
                // exception, not a single node of its tree.
                var report = new ExceptionReport(logEvent.LoggerName ?? "(unknown)", logEvent.FormattedMessage, exception);
                Current.QueueReport(report);
            }
        }

        private static bool ShouldSendException(LogEventInfo logEvent, [NotNullWhen(true)] out Exception? logException)
        {
            logException = logEvent.Exception;
            if (logException is null)
            {
                return false;
            }

            // A value of another type under the key is ignored rather than treated as an error,
            // and checking then continues.
            if (logEvent.Properties.TryGetValue(TelemetryContextKey, out var value) && value is TelemetryLoggingContext context && context.IsIgnoredForTelemetry)
            {
                return false;
            }

            // Even when the event has no captured context, or one that is not ignored, the ambient
            // context can still suppress the report.
            if (TelemetryLoggingContext.Current.IsIgnoredForTelemetry)
            {
                return false;
            }

            // Every node is inspected, so an HttpRequestException nested as the inner exception of
            // an otherwise reportable exception still blocks the report.
            foreach (var exception in GetExceptionTree(logException))
            {
                switch (exception)
                {
                    // Filter 3rd party and strange exceptions
                    case HttpRequestException:
                    case OperationCanceledException:
                    case ThreadAbortException:
                        return false;
                    // InsufficientMemoryException derives from OutOfMemoryException; this guard
                    // lets it through, so it is still reported.
                    case OutOfMemoryException when exception is not InsufficientMemoryException:
                        return false;
                    // Any other HRESULT falls to break and goes on to the full-name check below.
                    case COMException comException:
                        switch (comException.HResult)
                        {
                            // HRESULT_FROM_WIN32(ERROR_NOT_ENOUGH_MEMORY) and HRESULT_FROM_WIN32(ERROR_COMMITMENT_LIMIT)
                            case -2147024888:
                            case -2147023441:
                                return false;
                        }
                        break;
                    case InvalidOperationException invalidOperationException:
                        // Both substrings must appear in the same exception's stack trace for this
                        // case to suppress the report.
                        if (invalidOperationException.StackTrace.Contains("System.Runtime.CompilerServices.ConditionalWeakTable") &&
                            invalidOperationException.StackTrace.Contains("VerifyIntegrity"))
                        {
                            return false;
                        }

                        // Either the thread-pool text alone, or both host-file substrings
                        // together, is enough to suppress.
                        if (invalidOperationException.StackTrace.Contains("not enough free threads in the ThreadPool") ||
                            (invalidOperationException.StackTrace.Contains("HostFileProvider") &&
                            invalidOperationException.StackTrace.Contains("GetHostFilePath")))
                        {
                            return false;
                        }
                        break;
                }

                // Compared by full type name as a string, so these types need not be referenced
                // here; derived types do not match.
                switch (exception.GetType().FullName)
                {
                    case "LanlaTra.AspNet.Assess.Dataflow.PersistentXSS.SqlParsers.StoredXSSParseException":
                    case "System.ServiceModel.CommunicationObjectFaultedException":
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Yields depth-first: the exception itself, then its InnerException chain, then each
        /// AggregateException member with its own subtree. For an AggregateException,
        /// InnerException is its first member, so that member's subtree is visited twice, which
        /// only repeats the same checks.
        /// </summary>
        private static IEnumerable<Exception> GetExceptionTree(Exception exception)
        {
            yield return exception;

            if (exception.InnerException is not null)
            {
                foreach (var inner in GetExceptionTree(exception.InnerException))
                {
                    yield return inner;
                }
            }

            if (exception is AggregateException aggregate)
            {
                foreach (var innerException in aggregate.InnerExceptions)
                {
                    foreach (var inner in GetExceptionTree(innerException))
                    {
                        yield return inner;
                    }
                }
            }
        }
    }
}
