using System.Text;
using NLog;
using NLog.Common;
using NLog.LayoutRenderers;

namespace DalteNo.Logs.Internal
{
	/// <summary>
	/// NLog layout renderer for request-aware logging.
	/// </summary>
	[LayoutRenderer(Name)]
	public class CorrelationIdLayoutRenderer : LayoutRenderer
	{
		/// <summary>
		/// The name of the layout renderer.
		/// </summary>
		public const string Name = "telrario-correlation-id";

		/// <summary>
		/// The key in the log event properties where correlation ID is cached for the log event.
		/// </summary>
		public const string CorrelationIdPropertyKey = "telrario-correlation-id";

		/// <inheritdoc />
		protected override void Append(StringBuilder builder, LogEventInfo logEvent)
		{
			// A cached id is preferred because the event may be rendered later, on a thread whose
			// current context differs.
			if (!logEvent.Properties.TryGetValue(CorrelationIdPropertyKey, out var property))
			{
				property = CorrelationIdContext.Current;
			}

			// When no id is available, nothing is written to the layout.
			if (property != null)
			{
				builder.Append(property);
			}
		}
	}
}
