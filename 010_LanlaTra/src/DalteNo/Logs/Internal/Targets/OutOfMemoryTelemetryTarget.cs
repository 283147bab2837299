/*
 * Watches logged events for exceptions that indicate memory exhaustion and calls
 * OutOfMemoryDetection.Current for each such event; events without a matching exception are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DalteNo.Telemetry.Services.Exceptions;
using NLog;
using NLog.Targets;

namespace DalteNo.Logs.Internal.Targets
{
    [Target("telrario-out-of-memory-telemetry-target")]
    public class OutOfMemoryTelemetryTarget : Target
    {
        public const string TargetName = "telrario-out-of-memory-telemetry-target";

        public OutOfMemoryTelemetryTarget()
        {
            OptimizeBufferReuse = true;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            if (!HasOutOfMemoryException(logEvent)) return;

            OutOfMemoryDetection.Current.OutOfMemoryDetected();
        }

        /// <summary>
        /// Checks the event's exception and every nested one, returning true at the first that is
        /// an OutOfMemoryException, a COMException with one of two HRESULTs, or an
        /// InvalidOperationException with a particular stack trace; an event with no exception
        /// gives false.
        /// </summary>
        private static bool HasOutOfMemoryException(LogEventInfo logEvent)
        {
            if (logEvent.Exception == null) { return false; }
            var exceptionTree = GetExceptionTree(logEvent.Exception);
            foreach (var exception in exceptionTree)
            {
                if (exception is OutOfMemoryException)
                {
                    return true;
                }

                // These COM HRESULTs correlate
                // with an OutOfMemoryException.
                if (exception is COMException comException &&
                    (comException.HResult == -2147023441 ||
                     comException.HResult == -2147024888))
                {
                    return true;
                }

                // This happens in Core 2.1 when trying to load from the
                // binary cache and then failing. Results in an OOM exception being in
                // the telemetry log.
                if (exception is InvalidOperationException invalidOperationException
                    && invalidOperationException.StackTrace?.Contains("System.Runtime.CompilerServices.ConditionalWeakTable") == true
                    && invalidOperationException.StackTrace.Contains("VerifyIntegrity"))
                {
                    // StackTrace is null for an exception that was never thrown, and the == true
                    // comparison makes that case fail; both substrings must be present to reach
                    // here.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Depth-first and lazy: the exception first, then recursively its InnerException chain,
        /// then each AggregateException entry with its nested exceptions, so A with inner B yields
        /// A then B, and HasOutOfMemoryException stops walking as soon as it finds a match.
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
