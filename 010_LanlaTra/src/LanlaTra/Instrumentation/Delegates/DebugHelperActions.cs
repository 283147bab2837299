using System;
using System.Threading.Tasks;

namespace LanlaTra.Instrumentation.Delegates
{
    /// <summary>
    /// Debug-safe wrapper of a <see cref="SingleObjectDelegate"/>: the callback runs on a pool thread
    /// with the caller's thread-static state, which is copied back afterwards.
    /// </summary>
    public class DebugHelperActionSingleObject : DebugHelper
    {
        private readonly SingleObjectDelegate _profilerDelegate;

        public DebugHelperActionSingleObject(SingleObjectDelegate profilerDelegate)
        {
            _profilerDelegate = profilerDelegate;
        }

        public void DebugSafeInvoker(object singleObject)
        {
            var context = new InvocationContextSingleObject(Environment.StackTrace, singleObject, ThreadStaticSnapshotter.SnapshotThreadStaticFields());
            try
            {
                Task.Run(() =>
                {
                    ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
                    _profilerDelegate(context.SingleObject);
                    context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
                }).GetAwaiter().GetResult();
            }
            finally
            {
                ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            }
        }
    }

    public class DebugHelperActionSingleObjectWithReturn : DebugHelper
    {
        private readonly SingleObjectWithReturnDelegate _profilerDelegate;

        public DebugHelperActionSingleObjectWithReturn(SingleObjectWithReturnDelegate profilerDelegate)
        {
            _profilerDelegate = profilerDelegate;
        }

        public object DebugSafeInvokerWithReturn(object singleObject)
        {
            var context = new InvocationContextSingleObject(Environment.StackTrace, singleObject, ThreadStaticSnapshotter.SnapshotThreadStaticFields());
            try
            {
                return Task.Run(() =>
                {
                    ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
                    var result = _profilerDelegate(context.SingleObject);
                    context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
                    return result;
                }).GetAwaiter().GetResult();
            }
            finally
            {
                ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            }
        }
    }

    public class DebugHelperWrappedDataflow : DebugHelper
    {
        private readonly WrappedDataflowDelegate _profilerDelegate;

        public DebugHelperWrappedDataflow(WrappedDataflowDelegate profilerDelegate)
        {
            _profilerDelegate = profilerDelegate;
        }

        public object DebugSafeInvokerWithResult(string ruleId, object taskObject, object thisObject, object[] paramArray, object metadata)
        {
            var context = new InvocationContextDataflow(Environment.StackTrace, ruleId, taskObject, paramArray, thisObject, metadata,
                ThreadStaticSnapshotter.SnapshotThreadStaticFields());
            try
            {
                return Task.Run(() =>
                {
                    ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
                    var result = _profilerDelegate(context.RuleId, context.ReturnObject, context.ThisObject, context.ParamArray, context.Metadata);
                    context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
                    return result;
                }).GetAwaiter().GetResult();
            }
            finally
            {
                ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            }
        }
    }

    public class DebugHelperActionRefStructSlice : DebugHelper
    {
        private readonly RefStructSliceDelegate _profilerDelegate;

        public DebugHelperActionRefStructSlice(RefStructSliceDelegate profilerDelegate)
        {
            _profilerDelegate = profilerDelegate;
        }

        public void DebugSafeInvoker(string ruleId, long returnIntPin, long thisIntPin, int startIndex, int length)
        {
            var context = new InvocationContextSliceDataflow(Environment.StackTrace, ruleId, returnIntPin, thisIntPin, startIndex, length,
                ThreadStaticSnapshotter.SnapshotThreadStaticFields());
            try
            {
                Task.Run(() =>
                {
                    ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
                    _profilerDelegate(context.RuleId, context.ReturnIntPin, context.ThisIntPin, context.StartIndex, context.Length);
                    context.ThreadStaticSnapshot = ThreadStaticSnapshotter.SnapshotThreadStaticFields();
                }).GetAwaiter().GetResult();
            }
            finally
            {
                ThreadStaticSnapshotter.RestoreThreadStaticFields(context.ThreadStaticSnapshot);
            }
        }
    }
}
