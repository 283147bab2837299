/*
 * Renders the culture column used by LayoutWithCulture: an event property under the renderer's key
 * takes precedence, otherwise the name of the rendering thread's current culture is written.
 */
#region

using NLog;
using NLog.LayoutRenderers;
using System.Globalization;
using System.Text;

#endregion

namespace DalteNo.Logs.Internal.Renderers
{
  [LayoutRenderer(Name)]
  public class CurrentCultureLayoutRender : LayoutRenderer
  {
    public const string Name = "telrario-current-culture";
    public const string CurrentCulturePropertyKey = "telrario-current-culture";

    protected override void Append(StringBuilder builder, LogEventInfo logEvent)
    {
      if (!logEvent.Properties.TryGetValue(CurrentCulturePropertyKey, out var currentCulture))
      {
        currentCulture = CultureInfo.CurrentCulture.Name;
      }

      builder.Append(currentCulture);
    }
  }
}
