using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Updates
{
    /// <summary>
    /// Track updates to the traces during the course of a propagator operation.
    /// Updates are applied after the entire graph has been updated. Typically
    /// updates are applied to all edges (parameters, self) and the return property.
    /// There may be exceptional cases where updates need to be ordered or applied as
    /// the trace graph is popagated.
    /// </summary>
    public class TraceUpdatePlan
    {
        /// <summary>
        /// Stays null until the first AddTrace, so an empty plan allocates no list.
        /// </summary>
        public List<TraceUpdate>? Updates { get; private set; }

        public TraceUpdatePlan() { }

        public TraceUpdatePlan(object target, AssessTrace trace)
        {
            AddTrace(target, trace);
        }

        public void AddTrace(object target, AssessTrace trace)
        {
            if (Updates == null)
            {
                Updates = new List<TraceUpdate>();
            }

            Updates.Add(new TraceUpdate(target, trace));
        }

        /// <summary>
        /// The attribute tells the compiler that Updates is non-null whenever this property returns
        /// true.
        /// </summary>
        [MemberNotNullWhen(true, nameof(Updates))]
        public bool HasUpdate
        {
            [MemberNotNullWhen(true, nameof(Updates))]
            get => Updates?.Count >= 1;
        }
    }
}
