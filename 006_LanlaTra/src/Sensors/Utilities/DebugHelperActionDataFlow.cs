/*
 * Runs the data-flow profiler delegate on a thread-pool thread while carrying the caller's
 * thread-static state across threads. DebugSafeInvoker snapshots the thread statics and packs the
 * arguments and the caller's stack trace into a context. It then blocks while Invoker restores
 * that snapshot on the worker, calls the delegate and re-snapshots. Afterwards the caller restores
 * the updated snapshot, so changes the callback made to thread statics flow back.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace LanlaTra.Sensors.Utilities
{
    public class DebugHelperActionDataFlow : DebugHelper
    {
        private readonly DataFlowDelegate _profilerDelegate;

        public DebugHelperActionDataFlow(DataFlowDelegate profilerDelegate)
        {
            _profilerDelegate = profilerDelegate;
        }

        [SuppressMessage("ReSharper", "ParameterHidesMember")]
        public void DebugSafeInvoker(string ruleId, object returnObject, object thisObject, object[] paramArray, object original)
        {
            var snapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();

            var context = new InvocationContextDataFlow
            {
                RuleId = ruleId,
                ReturnObject = returnObject,
                ThisObject = thisObject,
                ParamArray = paramArray,
                Original = original,
                ThreadStaticSnapshot = snapshot,
                StackTrace = Environment.StackTrace
            };

            // The restore sits in finally so it runs even if the delegate throws. In that case the
            // context still holds the original snapshot, because the re-snapshot line was never
            // reached, so the caller's state is put back as it was.
            try
            {
                Invoke(context);
            }
            finally
            {
                ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            }
        }

        private void Invoke(InvocationContextDataFlow context)
        {
            // Blocks until the worker finishes; GetAwaiter().GetResult() rethrows the delegate's
            // exception itself rather than wrapping it in AggregateException.
            Task.Run(() => Invoker(context)).GetAwaiter().GetResult();
        }

        private void Invoker(InvocationContextDataFlow context)
        {
            ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            _profilerDelegate.Invoke(context.RuleId, context.ReturnObject, context.ThisObject, context.ParamArray, context.Original);
            context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
        }
    }
}
