/*
 * Keeps a per-async-flow flag saying whether exceptions should be left out of telemetry. Current
 * creates the context the first time it is read in a flow, and IgnoreExceptions raises the flag
 * until the scope it returns is disposed.
 */
using System;
using System.Threading;

namespace DalteNo.Logs.Internal
{
    public class TelemetryLoggingContext
    {
        private static readonly AsyncLocal<TelemetryLoggingContext> AsyncLocalContext = new AsyncLocal<TelemetryLoggingContext>();

        /// <summary>
        /// The new instance is stored in the AsyncLocal, so later reads in the same flow get the
        /// same object; a value first created inside a child flow does not flow back to its caller.
        /// </summary>
        public static TelemetryLoggingContext Current => AsyncLocalContext.Value ??= new TelemetryLoggingContext();

        public bool IsIgnoredForTelemetry { get; private set; }

        public IDisposable IgnoreExceptions()
        {
            IsIgnoredForTelemetry = true;

            return new TelemetryIgnoredContextScope(this);
        }

        private class TelemetryIgnoredContextScope : IDisposable
        {
            private readonly TelemetryLoggingContext _context;

            public TelemetryIgnoredContextScope(TelemetryLoggingContext context) => _context = context;

            /// <summary>
            /// Sets the flag to false whatever it held before the scope began.
            /// </summary>
            public void Dispose() => _context.IsIgnoredForTelemetry = false;
        }
    }
}
