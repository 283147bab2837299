using System.Threading.Tasks;

namespace LanlaTra.Instrumentation.Delegates
{
    public class DebugHelperActionDataflow : DebugHelper
    {
        private readonly DataflowDelegate _profilerDelegate;

        public DebugHelperActionDataflow(DataflowDelegate profilerDelegate)
        {
            _profilerDelegate = profilerDelegate;
        }

        public void DebugSafeInvoker(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata)
        {
            // The snapshot is taken on the calling thread before the work moves to a pool thread,
            // so the delegate sees the caller's thread-static state.
            var threadStaticFields = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
            var context = new InvocationContextDataflow(
                System.Environment.StackTrace,
                ruleId,
                returnObject,
                paramArray,
                thisObject,
                metadata,
                threadStaticFields
            );

            try
            {
                Invoke(context);
            }
            finally
            {
                ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            }
        }

        private void Invoke(InvocationContextDataflow context)
        {
            // Wait blocks the caller until the delegate finishes, so the restore in the finally
            // always sees the worker's final snapshot; exceptions surface wrapped in an
            // AggregateException.
            Task.Run(() => { Invoker(context); }).Wait();
        }

        /// <summary>
        /// On the thread running this new StaticTask,
        /// sets all the ThreadStaticFields back to what
        /// the values were on the calling thread.
        /// </summary>
        /// <param name="context"></param>
        private void Invoker(InvocationContextDataflow context)
        {
            ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            _profilerDelegate(context.RuleId, context.ReturnObject, context.ThisObject, context.ParamArray, context.Metadata);

            // After the agent is done for certain scenarios need to propagate ThreadStaticFields back to the parent thread.
            context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
        }
    }
}
