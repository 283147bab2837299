/*
 * Runs a profiler callback on a thread-pool thread while carrying the caller's thread-static field
 * values there and back. The caller's statics are snapshotted into a context, restored on the
 * worker before the delegate runs, re-snapshotted afterwards and finally restored on the calling
 * thread.
 */
using System;
using System.Threading.Tasks;
using static LanlaTra.Instrumentation.Delegates.DebugHelper;

namespace LanlaTra.Instrumentation.Delegates
{
    public class DebugHelperActionDataflowWithReturn : DebugHelper
    {
        private readonly DataflowWithReturnDelegate _profilerDelegate;

        public DebugHelperActionDataflowWithReturn(DataflowWithReturnDelegate profilerDelegate)
        {
            _profilerDelegate = profilerDelegate;
        }

        public object DebugSafeInvokerWithResult(string ruleId, object returnObject, object thisObject,
            object[] paramArray, object metadata)
        {
            var threadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();

            // The stack trace is captured here, on the calling thread, so the delegate sees the
            // instrumented call's stack rather than the worker's.
            var context = new InvocationContextDataflow(Environment.StackTrace, ruleId, returnObject, paramArray, thisObject,
                metadata, threadStaticSnapshot);
            try
            {
                return InvokeWithResult(context);
            }
            finally
            {
                // If the delegate throws, the context still holds the original snapshot, so the
                // caller's statics are put back unchanged.
                ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            }
        }

        /// <summary>
        /// Ensures we perform the task on a background thread.
        /// </summary>
        private object InvokeWithResult(InvocationContextDataflow context)
        {
            // Blocking on Result keeps the call synchronous; exceptions from the delegate surface
            // wrapped in an AggregateException.
            return Task.Run(() =>
            {
                return InvokerWithResult(context);
            }).Result;
        }

        private object InvokerWithResult(InvocationContextDataflow context)
        {
            ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);

            var retVal = _profilerDelegate(context.RuleId, context.ReturnObject, context.ThisObject,
                context.ParamArray, context.Metadata);

            // Re-snapshotting lets changes the delegate made to thread statics flow back to the
            // caller.
            context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();

            return retVal;
        }
    }
}
