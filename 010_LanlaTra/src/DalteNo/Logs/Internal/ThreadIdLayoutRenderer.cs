/*
 * NLog layout renderer, registered under Name, that writes a thread id into each rendered message.
 */
using System.Linq;
using System.Text;
using System.Threading;
using NLog;
using NLog.LayoutRenderers;

namespace DalteNo.Logs.Internal
{
    [LayoutRenderer(Name)]
    public class ThreadIdLayoutRenderer : LayoutRenderer
    {
        public const string Name = "telrario-thread-id";
        public const string ThreadIdPropertyKey = Name;

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // A value stored under this key in the event's properties wins; otherwise the id of
            // the thread doing the rendering is written.
            if (!logEvent.Properties.TryGetValue(ThreadIdPropertyKey, out var id))
            {
                id = Thread.CurrentThread.ManagedThreadId;
            }

            builder.Append(id);
        }
    }
}
