/*
 * An NLog wrapper target that attaches the current TelemetryLoggingContext to each event as a
 * property before forwarding it to the wrapped target.
 */
using DalteNo.Logs.Internal;
using NLog.Common;
using NLog.Targets;

namespace DalteNo.Logs.Internal.Wrappers
{
    public class CaptureTelemetryContextLayoutWrapper : NLog.Targets.Wrappers.WrapperTargetBase
    {
        public CaptureTelemetryContextLayoutWrapper(Target wrappedTarget) => WrappedTarget = wrappedTarget;

        protected override void Write(AsyncLogEventInfo logEvent)
        {
            CaptureTelemetryContext(logEvent);
            WrappedTarget.WriteAsyncLogEvent(logEvent);
        }
        
        private static void CaptureTelemetryContext(AsyncLogEventInfo info)
        {
            // Reading Current creates and stores a context when the flow has none, so the stored
            // property is never null.
            var currentTelemetryLoggingContext = TelemetryLoggingContext.Current;
            
            // The property holds a reference to the context object, not a copy of its flag, so
            // readers see the flag as it is when they read it; an existing value is kept.
            if (!info.LogEvent.Properties.ContainsKey("Telrario.CapturedTelemetryContext"))
            {
                info.LogEvent.Properties.Add("Telrario.CapturedTelemetryContext", currentTelemetryLoggingContext);
            }
        }
    }
}
