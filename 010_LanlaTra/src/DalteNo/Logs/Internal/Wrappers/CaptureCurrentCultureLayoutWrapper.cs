/*
 * An NLog wrapper target that records the name of the current culture on each event under a fixed
 * property key, then forwards the event to the wrapped target.
 */
using System.Globalization;
using NLog.Common;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace DalteNo.Logs.Internal.Wrappers
{
    public class CaptureCurrentCultureLayoutWrapper : WrapperTargetBase
    {
        private const string CurrentCultureCacheKey = "telrario-current-culture";

        public CaptureCurrentCultureLayoutWrapper(Target wrappedTarget) => WrappedTarget = wrappedTarget;

        protected override void Write(AsyncLogEventInfo logEvent)
        {
            CaptureCurrentCulture(logEvent);
            WrappedTarget.WriteAsyncLogEvent(logEvent);
        }

        private static void CaptureCurrentCulture(AsyncLogEventInfo info)
        {
            // The culture is read on the thread running Write, so it is the culture in effect at
            // that point of the target chain.
            var currentCulture = CultureInfo.CurrentCulture.Name;
            
            // An existing value under the key is kept, so the first wrapper to see the event
            // decides the recorded culture.
            if (!info.LogEvent.Properties.ContainsKey(CurrentCultureCacheKey))
            {
                info.LogEvent.Properties.Add(CurrentCultureCacheKey, currentCulture);
            }
        }
    }
}
