/*
 * Writes the correlation id wherever a layout uses telrario-correlation-id. It prefers the id that
 * CaptureCorrelationIdLayoutWrapper stored on the event, falls back to
 * CorrelationIdContext.Current, and writes nothing if neither exists.
 */
using System.Text;

using NLog;
using NLog.LayoutRenderers;


namespace DalteNo.Logs.Internal
{
    /// <summary>
    /// Provides a consistent place to read out the correlation context.
    /// </summary>
    [LayoutRenderer(Name)]
    public class CorrelationIdLayoutRenderer : LayoutRenderer
    {
        public const string Name = "telrario-correlation-id";
        public const string CorrelationIdPropertyKey = "telrario-correlation-id";


        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // Events buffered and replayed later keep the id captured when they were logged,
            // rather than whatever context is current when they are rendered.
            if (!logEvent.Properties.TryGetValue(CorrelationIdPropertyKey, out var id))
            {
                id = CorrelationIdContext.Current;
            }

            if (id != null)
            {
                builder.Append(id);
            }
        }
    }
}
