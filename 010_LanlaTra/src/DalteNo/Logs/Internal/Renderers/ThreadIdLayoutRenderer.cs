/*
 * Renders a thread id for the log layout, preferring a value stored in the event's properties
 * under the same key and otherwise using the managed id of the thread doing the rendering.
 */
#region

using NLog;
using NLog.LayoutRenderers;
using System.Text;
using System.Threading;

#endregion

namespace DalteNo.Logs.Internal.Renderers
{
  [LayoutRenderer(Name)]
  public class ThreadIdLayoutRenderer : LayoutRenderer
  {
    public const string Name = "telrario-thread-id";
    public const string ThreadIdPropertyKey = "telrario-thread-id";

    protected override void Append(StringBuilder builder, LogEventInfo logEvent)
    {
      if (!logEvent.Properties.TryGetValue(ThreadIdPropertyKey, out var threadId))
      {
        threadId = Thread.CurrentThread.ManagedThreadId;
      }

      builder.Append(threadId);
    }
  }
}
