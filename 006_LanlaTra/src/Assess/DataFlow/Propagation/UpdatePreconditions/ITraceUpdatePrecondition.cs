/*
 * Contract consulted before a trace update plan's updates run; false skips them.
 */
using LanlaTra.Product.Assess.Dataflow.Propagation.Updates;

namespace LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions
{
    public interface ITraceUpdatePrecondition
    {
        bool ShouldUpdate(TraceUpdatePlan plan);
    }
}
