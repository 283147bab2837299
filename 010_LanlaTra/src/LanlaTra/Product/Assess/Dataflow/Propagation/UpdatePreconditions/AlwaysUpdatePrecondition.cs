/*
 * Update precondition that approves every plan, whatever updates it contains.
 */
using LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.UpdatePreconditions
{
    public class AlwaysUpdatePrecondition : ITraceUpdatePrecondition
    {
        public bool ShouldUpdate(TraceUpdatePlan plan)
        {
            return true;
        }
    }
}
