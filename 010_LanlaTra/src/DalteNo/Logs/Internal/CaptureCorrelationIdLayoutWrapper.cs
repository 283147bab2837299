using NLog.Common;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NLog;

namespace DalteNo.Logs.Internal
{
	/// <summary>
	/// Picks up correlation id from thread context and assigns it to the log events. This is done so that the id
	/// will be written in asynchronous logs in case the request has completed but the log is still written out.
	/// </summary>
	public class CaptureCorrelationIdLayoutWrapper : WrapperTargetBase
	{
		/// <summary>
		/// Correlation Id cache key.
		/// </summary>
		private const string CorrelationIdCacheKey = "telrario-correlation-id";

		/// <summary>
		/// Initializes a new instance of the <see cref="CaptureCorrelationIdLayoutWrapper"/> class.
		/// </summary>
		/// <param name="wrappedTarget">The wrapped target.</param>
		public CaptureCorrelationIdLayoutWrapper(Target wrappedTarget)
		{
			// Every event is passed on to this target after it has been tagged.
			WrappedTarget = wrappedTarget;
		}

		/// <inheritdoc />
		protected override void Write(AsyncLogEventInfo logEvent)
		{
			// Tagging happens before the handoff, while still on the logging thread where the
			// correlation context is set.
			CaptureCorrelationId(logEvent);
			WrappedTarget.WriteAsyncLogEvent(logEvent);
		}

		/// <summary>
		/// Gets correlation ID from CorrelationIdContext and adds it to the <see cref="LogEventInfo"/>.
		/// </summary>
		/// <param name="info">The info.</param>
		private static void CaptureCorrelationId(AsyncLogEventInfo info)
		{
			var id = CorrelationIdContext.Current;
			// An id that is already present is kept, so a value stored earlier in the wrapper
			// chain wins, and Add cannot throw on a duplicate key.
			if (id != default(CorrelationId) && !info.LogEvent.Properties.ContainsKey(CorrelationIdCacheKey))
			{
				info.LogEvent.Properties.Add(CorrelationIdCacheKey, id);
			}
		}
	}
}
