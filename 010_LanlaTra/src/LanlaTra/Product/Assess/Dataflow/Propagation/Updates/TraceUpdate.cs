using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Updates
{
    /// <summary>
    /// A single trace update operation. The updated trace is associated with
    /// an object, which is the Key in the <see cref="ITraceMap"/>.
    /// </summary>
    public class TraceUpdate
    {

        /// <summary>
        /// Target object. The Key in the <see cref="ITraceMap"/>.
        /// </summary>
        public object Target { get; }

        /// <summary>
        /// The trace to store under Target; it can replace an existing entry or be skipped if one
        /// exists, depending on the updater.
        /// </summary>
        public AssessTrace Trace { get; }

        public TraceUpdate(object target, AssessTrace trace)
        {
            Target = target;
            Trace = trace;
        }
    }
}
