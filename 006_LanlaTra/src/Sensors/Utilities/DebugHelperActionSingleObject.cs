/*
 * Runs a SingleObjectDelegate on a thread-pool task while carrying the caller's thread-static
 * field values across. The caller's values are restored inside the task, and the values after the
 * delegate finishes are copied back to the caller, so changes the delegate makes are kept.
 */
using System;

namespace LanlaTra.Sensors.Utilities
{
	public class DebugHelperActionSingleObject : DebugHelper
	{
		readonly SingleObjectDelegate _profilerDelegate;

		public DebugHelperActionSingleObject(SingleObjectDelegate profilerDelegate)
		{
			_profilerDelegate = profilerDelegate;
		}

		public void DebugSafeInvoker(object state)
		{
			var snapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
			var context = new InvocationContextSingleObject()
			{
				SingleObject = state,
				ThreadStaticSnapshot = snapshot,
				StackTrace = Environment.StackTrace
			};

			try
			{
				Invoke(context);
			}
			finally
			{
				// If the delegate throws, the re-snapshot in Invoker is skipped and the caller
				// gets back its original values.
				ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
			}
		}

		void Invoke(InvocationContextSingleObject context)
		{
			// Blocks the caller until the task finishes; GetAwaiter().GetResult() rethrows the
			// delegate's exception itself rather than an AggregateException.
			System.Threading.Tasks.Task.Run(() => Invoker(context)).GetAwaiter().GetResult();
		}

		void Invoker(InvocationContextSingleObject context)
		{
			// A pool thread starts with its own thread-static values, so the caller's values must
			// be applied before the delegate runs.
			ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);

			_profilerDelegate.Invoke(context.SingleObject);

			// take a new snapshot to capture any changes they made
			context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
		}
	}
}
