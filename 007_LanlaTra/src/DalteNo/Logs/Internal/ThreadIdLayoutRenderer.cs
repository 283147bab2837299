using NLog;
using NLog.LayoutRenderers;
using System.Text;
using System.Threading;

namespace DalteNo.Logs.Internal
{
    /// <summary>
    /// Renders the telrario thread id, if it exists. Otherwise uses the managed thread id.
    /// </summary>
    [LayoutRenderer(Name)]
    public class ThreadIdLayoutRenderer : LayoutRenderer
    {
        /// <summary>
        /// Custom renderer name.
        /// </summary>
        public const string Name = "telrario-thread-id";
        /// <summary>
        /// Same string as Name, so the renderer and the property share one identifier.
        /// </summary>
        public const string ThreadIdPropertyKey = "telrario-thread-id";

        #region Layout Renderer Implementation

        /// <inheritdoc/>
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // A per-event property takes precedence over the managed id of the thread that renders
            // the event.
            if (!logEvent.Properties.TryGetValue(ThreadIdPropertyKey, out var threadId))
            {
                threadId = Thread.CurrentThread.ManagedThreadId;
            }

            builder.Append(threadId);
        }

        #endregion
    }
}
