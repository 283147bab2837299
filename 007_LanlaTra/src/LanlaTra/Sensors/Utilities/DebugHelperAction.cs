using System.Threading.Tasks;
using Action = System.Action<object>;

namespace LanlaTra.Sensors.Utilities
{
    /// <summary>
    /// Runs a profiler delegate on a pool thread while carrying this thread's thread-static values
    /// across and back again.
    /// </summary>
    public class DebugHelperAction : DebugHelper
    {
        private readonly Action _profilerDelegate;

        public DebugHelperAction(Action profilerDelegate) : base()
        {
            _profilerDelegate = profilerDelegate;
        }

        public void DebugSafeInvoker(object state)
        {
            // Snapshot is taken before the hop so the worker thread starts with the caller's
            // thread-static state.
            var initialValues = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
            var context = new InvocationContext()
            {
                State = state,
                ThreadStaticSnapshot = initialValues,
                StackTrace = System.Environment.StackTrace
            };

            try
            {
                Invoke(context);
            }
            finally
            {
                // Restores from the snapshot the worker replaced, so changes made by the delegate
                // survive; runs even if the delegate throws.
                ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            }
        }

        private void Invoke(InvocationContext context)
        {
            //using this as a way to ensure we get a new thread.
            Task.Run(() => { this.Invoker(context); }).GetAwaiter().GetResult();
        }

        //this is the logic executed inside the separate thread. its purpose is to ensure
        //when we restore our initial values, we don't overwrite any changes that were
        //made by the delegate on the new thread.
        private void Invoker(InvocationContext context)
        {
            ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            _profilerDelegate.Invoke(context.State);
            // Replacing the snapshot here is what lets the caller see the delegate's changes;
            // skipped if the delegate throws.
            context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
        }
    }
}
