/*
 * Signals out-of-memory detection when a logged exception tree shows memory exhaustion. Write
 * passes each event to HasOutOfMemoryException and, on a match, calls
 * OutOfMemoryDetection.Current.OutOfMemoryDetected; nothing else is recorded. The memory tests
 * match those ExceptionTelemetryTarget uses to drop exceptions, except that
 * InsufficientMemoryException counts here too.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DalteNo.Telemetry.Services.Exceptions;
using NLog;
using NLog.Targets;

namespace DalteNo.Logs.Internal.Targets
{
    [Target(TargetName)]
    public class OutOfMemoryTelemetryTarget : Target
    {
        public const string TargetName = "telrario-out-of-memory-telemetry-target";

        public OutOfMemoryTelemetryTarget()
        {
            OptimizeBufferReuse = true;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            if (HasOutOfMemoryException(logEvent))
            {
                OutOfMemoryDetection.Current.OutOfMemoryDetected();
            }
        }

        private static bool HasOutOfMemoryException(LogEventInfo logEvent)
        {
            // An event without an exception never triggers detection, whatever its level or
            // message.
            if (logEvent.Exception is null)
            {
                return false;
            }

            // The first matching node ends the walk with true; if no node matches, the method
            // returns false.
            foreach (var exception in GetExceptionTree(logEvent.Exception))
            {
                switch (exception)
                {
                    // Matches OutOfMemoryException and any subclass, including
                    // InsufficientMemoryException.
                    case OutOfMemoryException:
                        return true;
                    // Any other HRESULT falls to break, and the walk moves on to the next node.
                    case COMException comException:
                        switch (comException.HResult)
                        {
                            // HRESULT_FROM_WIN32(ERROR_NOT_ENOUGH_MEMORY) and HRESULT_FROM_WIN32(ERROR_COMMITMENT_LIMIT)
                            case -2147024888:
                            case -2147023441:
                                return true;
                        }
                        break;
                    // A ConditionalWeakTable VerifyIntegrity failure, found by stack-trace text,
                    // is counted as memory exhaustion; any other InvalidOperationException falls
                    // through.
                    case InvalidOperationException invalidOperationException:
                        if (invalidOperationException.StackTrace.Contains("System.Runtime.CompilerServices.ConditionalWeakTable") &&
                            invalidOperationException.StackTrace.Contains("VerifyIntegrity"))
                        {
                            return true;
                        }
                        break;
                }
            }

            return false;
        }

        /// <summary>
        /// Same depth-first walk as in ExceptionTelemetryTarget: the node, its InnerException
        /// chain, then every AggregateException member with its subtree.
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
