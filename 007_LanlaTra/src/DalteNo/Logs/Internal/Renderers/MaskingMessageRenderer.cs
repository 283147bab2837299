using System;
using System.Linq;
using System.Text;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;

namespace DalteNo.Logs.Internal.Renderers
{
    /// <summary>
	/// A message log event renderer that supports masking. 
	/// </summary>
	/// <remarks>
	/// This does not handle layouts that have Aspnet render raw request data.
	/// </remarks>
	[LayoutRenderer(Name)]
    public class MaskingMessageRenderer : MessageLayoutRenderer
    {
        /// <summary>
        /// The short name to use for this layout renderer.
        /// </summary>
        public const string Name = "masked-message";

        /// <inheritdoc />
        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            var context = MaskedValuesContext.Current;

            if (context.HasMaskedValues)
            {
                // Each key is replaced in turn, so later replacements act on text already masked
                // by earlier ones.
                var renderedMessage = RenderNormally(logEvent);
                var maskedMessage = context.GetMaskedValues().Aggregate(renderedMessage, (current, maskedValue) => current.Replace(maskedValue.Key, maskedValue.Value));
                builder.Append(maskedMessage);
                // The masked values are cleared after one masked render, so they apply to a single
                // message.
                context.Reset();
            }
            else
            {
                // With nothing to mask, the message is rendered unchanged.
                base.Append(builder, logEvent);
            }
        }

        private string RenderNormally(LogEventInfo logEvent)
        {
            var sb = new StringBuilder();
            base.Append(sb, logEvent);
            return sb.ToString();
        }
    }
}
