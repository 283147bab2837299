/*
 * Message renderer that, when the ambient MaskedValuesContext holds masked values, renders the
 * message normally, replaces each key with its value and then calls Reset on the context; without
 * masked values it behaves like the base message renderer.
 */
using NLog;
using NLog.LayoutRenderers;
using System.Linq;
using System.Text;

namespace DalteNo.Logs.Internal.Renderers
{
  [LayoutRenderer(Name)]
  public class UnMaskingMessageRenderer : MessageLayoutRenderer
  {

    public const string Name = "unmasked-message";

    protected override void Append(StringBuilder builder, LogEventInfo logEvent)
    {
      var maskedValuesContext = MaskedValuesContext.Current;
      if (!maskedValuesContext.HasMaskedValues)
      {
        base.Append(builder, logEvent);
        return;
      }

      var rawMessage = RenderNormally(logEvent);

      // Replacements run in the order GetMaskedValues returns them, each applied to the previous
      // result.
      var unMaskedMessage =
        maskedValuesContext
          .GetMaskedValues()
          .Aggregate(rawMessage, (current, maskedValue) => current.Replace(maskedValue.Key, maskedValue.Value));

      builder.Append(unMaskedMessage);
      maskedValuesContext.Reset();
    }

    private string RenderNormally(LogEventInfo logEvent)
    {
      var builder = new StringBuilder();
      base.Append(builder, logEvent);

      return builder.ToString();
    }
  }
}
