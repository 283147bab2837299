/*
 * Renders the correlation id for an NLog layout: an event property under the same key wins over
 * the ambient CorrelationIdContext.Current value, and nothing is written when the value found is
 * null.
 */
#region

using NLog;
using NLog.LayoutRenderers;
using System.Text;

#endregion

namespace DalteNo.Logs.Internal.Renderers
{
  [LayoutRenderer(Name)]
  public class CorrelationIdLayoutRenderer : LayoutRenderer
  {
    public const string Name = "telrario-correlation-id";
    public const string CorrelationIdPropertyKey = "telrario-correlation-id";

    protected override void Append(StringBuilder builder, LogEventInfo logEvent)
    {
      if (!logEvent.Properties.TryGetValue(CorrelationIdPropertyKey, out var correlationId))
      {
        correlationId = CorrelationIdContext.Current;
      }

      if (correlationId != null)
      {
        builder.Append(correlationId);
      }
    }
  }
}
