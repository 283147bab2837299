using System;
using System.Threading.Tasks;

namespace LanlaTra.Sensors.Utilities
{
	/// <summary>
	/// Action override of DebugHelper, this leverages the object state to capture enough information for the
	/// Thread Static Snapshot, and then invoke the action via profiler delegate.
	/// </summary>
	public class DebugHelperAction : DebugHelper
	{
		/// <summary>
		/// The profiler delegate.
		/// </summary>
		private readonly Action<object> _profilerDelegate;

		/// <inheritdoc />
		public DebugHelperAction(Action<object> profilerDelegate)
		{
			_profilerDelegate = profilerDelegate;
		}

		/// <summary>
		/// Safe(ish) way of intercepting an Action delegate.
		/// </summary>
		/// <param name="state">
		/// The state.
		/// </param>
		public void DebugSafeInvoker(object state)
		{
			// Thread-static values of the calling thread are captured so the worker task can see
			// them.
			var originalValuesDictionary = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
			var ctx = new InvocationContext
			{
				State = state,
				ThreadStaticSnapshot = originalValuesDictionary,
				StackTrace = Environment.StackTrace
			};

			try
			{
				// Blocks until the worker task finishes, so the state carried back in the context
				// is complete before it is restored.
				Invoke(ctx);
			}
			finally
			{
				// Restores onto the calling thread whatever the delegate left behind, and does so
				// even when the delegate throws.
				ThreadStaticSnapshotter.RestoreThreadStaticFields(ctx.ThreadStaticSnapshot);
			}
		}
		
		/// <summary>
		/// Invoke the action
		/// </summary>
		/// <param name="context">
		/// The context.
		/// </param>
		private void Invoke(InvocationContext context)
		{
			// Do the actual invocation in another task and wait for its result.
			Task.Run(() => Invoker(context)).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Performs the actual built in delegate.
		/// </summary>
		/// <param name="context">
		/// The context.
		/// </param>
		private void Invoker(InvocationContext context)
		{
			// Restore the thread static fields captured in the context.
			ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);

			// Invoke the actual delegate.
			_profilerDelegate.Invoke(context.State);

			// And snapshot again to push it back to the context.
			context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
		}
	}
}
