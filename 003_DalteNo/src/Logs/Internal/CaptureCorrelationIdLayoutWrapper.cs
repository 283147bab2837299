using NLog;
using NLog.Layouts;
using NLog.Common;
using NLog.Targets;
using NLog.Targets.Wrappers;


namespace DalteNo.Logs.Internal
{
    /// <summary>
    /// A wrapper that captures the current <see cref="CorrelationIdContext.Current"/> (if any) and
    /// fixes the correlation id as a property on that event. The captured event is then written
    /// to the supplied <paramref name="wrappedTarget"/>, which allows us to later read this event
    /// out under specific circumstances with different log target configurations.
    /// </summary>
    public class CaptureCorrelationIdLayoutWrapper : WrapperTargetBase
    {
        private const string CorrelationIdCacheKey = "telrario-correlation-id";


        public CaptureCorrelationIdLayoutWrapper(Target wrappedTarget)
        {
            WrappedTarget = wrappedTarget;
        }


        /// <summary>
        /// Capture runs synchronously on the logging thread before the event is handed on, while
        /// the async context is still current.
        /// </summary>
        protected override void Write(AsyncLogEventInfo logEvent)
        {
            // Capture the correlation id into the evt...
            CaptureCorrelationId(logEvent);

            // Write down the logging event...
            WrappedTarget.WriteAsyncLogEvent(logEvent);
        }


        private static void CaptureCorrelationId(AsyncLogEventInfo info)
        {
            var correlationId = CorrelationIdContext.Current;
            // An id already set on the event is never overwritten.
            if (correlationId != null
                && !info.LogEvent.Properties.ContainsKey(CorrelationIdCacheKey))
            {
                info.LogEvent.Properties.Add(CorrelationIdCacheKey, correlationId);
            }
        }
    }
}
