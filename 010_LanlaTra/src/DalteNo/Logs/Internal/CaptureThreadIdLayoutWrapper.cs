using System.Threading;
using NLog.Common;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NLog;

namespace DalteNo.Logs.Internal
{
	/// <summary>
	/// Captures thread id and writes it into the log event property bag. This is necessary to capture the correct
	/// thread id in case of async targets.
	/// </summary>
	public class CaptureThreadIdLayoutWrapper : WrapperTargetBase
	{
		/// <summary>
		/// Thread id cache key.
		/// </summary>
		private const string ThreadIdCacheKey = "telrario-thread-id";

		/// <summary>
		/// Initializes a new instance of the <see cref="CaptureThreadIdLayoutWrapper"/> class.
		/// </summary>
		/// <param name="wrappedTarget">The wrapped target.</param>
		public CaptureThreadIdLayoutWrapper(Target wrappedTarget)
		{
			// Every event is passed on to this target after it has been tagged.
			WrappedTarget = wrappedTarget;
		}

		/// <inheritdoc />
		protected override void Write(AsyncLogEventInfo logEvent)
		{
			CaptureThreadId(logEvent);
			WrappedTarget.WriteAsyncLogEvent(logEvent);
		}

		/// <summary>
		/// Writes thread ID into the <see cref="AsyncLogEventInfo"/> context of current <see cref="Thread"/>.
		/// </summary>
		/// <param name="info">The info.</param>
		private static void CaptureThreadId(AsyncLogEventInfo info)
		{
			// Read on the logging thread, before any async wrapper moves the write to another
			// thread.
			var thread_id = Thread.CurrentThread.ManagedThreadId;
			// The first id recorded wins, so wrapping twice keeps the original thread's id.
			if (!info.LogEvent.Properties.ContainsKey(ThreadIdCacheKey))
			{
				info.LogEvent.Properties.Add(ThreadIdCacheKey, thread_id);
			}
		}
	}
}
