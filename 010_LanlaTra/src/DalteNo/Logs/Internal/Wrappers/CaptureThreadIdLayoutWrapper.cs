/*
 * An NLog wrapper target that stamps each event with the managed id of the thread running its
 * Write, under a fixed property key, then forwards the event to the wrapped target.
 */
using System.Threading;
using NLog.Common;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace DalteNo.Logs.Internal.Wrappers
{
    public class CaptureThreadIdLayoutWrapper : WrapperTargetBase
    {
        private const string ThreadIdCacheKey = "telrario-thread-id";

        public CaptureThreadIdLayoutWrapper(Target wrappedTarget) => WrappedTarget = wrappedTarget;

        protected override void Write(AsyncLogEventInfo logEvent)
        {
            CaptureThreadId(logEvent);
            WrappedTarget.WriteAsyncLogEvent(logEvent);
        }

        private static void CaptureThreadId(AsyncLogEventInfo info)
        {
            var currentThread = Thread.CurrentThread.ManagedThreadId;
            
            // The first recorded id wins; a later wrapper in the chain does not replace it.
            if (!info.LogEvent.Properties.ContainsKey(ThreadIdCacheKey))
            {
                info.LogEvent.Properties.Add(ThreadIdCacheKey, currentThread);
            }
        }
    }
}
