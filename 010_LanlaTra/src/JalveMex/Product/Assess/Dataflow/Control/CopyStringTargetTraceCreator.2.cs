using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;
using LanlaTra.Product.Assess.DataFlow.Tracking;

// ReSharper disable once CheckNamespace
namespace JalveMex.Product.Assess.DataFlow.Control
{
    /// <summary>
    /// Wraps another trace creator for targets that are strings. Instead of recording the trace on the
    /// existing string, the string is copied, the copy is stored in the context metadata and the trace
    /// is recorded against the copy.
    /// </summary>
    public class CopyStringTargetTraceCreator : ITraceCreator
    {
        private readonly ITraceCreator _traceCreator;
        public CopyStringTargetTraceCreator(ITraceCreator traceCreator)
        {
            _traceCreator = traceCreator;
        }

        /// <summary>
        /// Returns null unless the wrapped creator planned an update whose first target is a
        /// string; only that first update is carried over.
        /// </summary>
        public TraceUpdatePlan Create(ref DataFlowContext context, TrackingContext tracking, object target)
        {
            string copy;
            var plan = _traceCreator.Create(ref context, tracking, target);

            if (plan == null)
                return null;

            if (!plan.HasUpdate)
                return null;

            if (!(plan.Updates[0].Target is string strTarget))
                return null;

            // The trace goes on a copy rather than the original string, and the copy is put in the
            // metadata so the caller can use it in place of the original.
            copy = StringUtility.CopyString(strTarget);
            context.Metadata = copy;
            return new TraceUpdatePlan(copy, plan.Updates[0].Trace);
        }
    }
}
