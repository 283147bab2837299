/*
 * Runs a WrappedDataFlowDelegate on a thread-pool task and returns its result, carrying the
 * caller's thread-static field values into the task and back. The six arguments are packed into a
 * context with a snapshot taken on the calling thread. The task restores that snapshot, calls the
 * delegate, and snapshots again, and the caller restores that final snapshot in a finally block.
 */
using System;

namespace LanlaTra.Sensors.Utilities
{
	public class DebugHelperWrappedDataFlow : DebugHelper
	{
		readonly WrappedDataFlowDelegate _profilerDelegate;

		public DebugHelperWrappedDataFlow(WrappedDataFlowDelegate profilerDelegate)
		{
			_profilerDelegate = profilerDelegate;
		}

		public object DebugSafeInvokerWithResult(
			object data,
			string ruleId,
			object returnObject,
			object thisObject,
			object[] paramArray,
			object  original)
		{
			var snapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
			var context = new InvocationContextDataFlow
			{
				Data = data,
				RuleId = ruleId,
				ReturnObject = returnObject,
				ThisObject = thisObject,
				ParamArray = paramArray,
				Original = original,
				ThreadStaticSnapshot = snapshot,
				StackTrace = Environment.StackTrace
			};

			try
			{
				// The delegate's return value is passed through unchanged.
				return InvokeWithResult(context);
			}
			finally
			{
				// Runs on the return path and on the exception path; after an exception the
				// snapshot is still the one taken before the call.
				ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
			}
		}

		object InvokeWithResult(InvocationContextDataFlow context)
		{
			// Blocks the calling thread; any exception from the delegate is rethrown here
			// unwrapped.
			return System.Threading.Tasks.Task.Run(() => InvokerWithResult(context)).GetAwaiter().GetResult();
		}

		object InvokerWithResult(InvocationContextDataFlow context)
		{
			ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);

			// The arguments reach the delegate in the same order they came into
			// DebugSafeInvokerWithResult.
			var returnVal = _profilerDelegate.Invoke(context.Data, context.RuleId, context.ReturnObject, context.ThisObject, context.ParamArray, context.Original);

			// take a new snapshot to capture any changes they made
			context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();

			return returnVal;
		}
	}
}
