/*
 * An NLog wrapper target that adds the current correlation id to each event's properties under a
 * fixed key, reading CorrelationIdContext.Current when Write runs, and then passes the event
 * unchanged to the wrapped target.
 */
using NLog.Common;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace DalteNo.Logs.Internal.Wrappers
{
    public class CaptureCorrelationIdLayoutWrapper : WrapperTargetBase
    {
        private const string CorrelationIdCacheKey = "telrario-correlation-id";

        public CaptureCorrelationIdLayoutWrapper(Target wrappedTarget) => WrappedTarget = wrappedTarget;

        protected override void Write(AsyncLogEventInfo logEvent)
        {
            CaptureCorrelationId(logEvent);
            WrappedTarget.WriteAsyncLogEvent(logEvent);
        }

        private static void CaptureCorrelationId(AsyncLogEventInfo info)
        {
            var correlationId = CorrelationIdContext.Current;

            // Nothing is added when the id equals its type's default or the key is already
            // present, so an earlier value on the event is never replaced.
            if (correlationId != default && !info.LogEvent.Properties.ContainsKey(CorrelationIdCacheKey))
            {
                info.LogEvent.Properties.Add(CorrelationIdCacheKey, correlationId);
            }
        }
    }
}
