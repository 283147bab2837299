/*
 * Update precondition that allows every plan, whatever it contains.
 */
using LanlaTra.Product.Assess.DataFlow.Propagation.Updates;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.UpdatePreconditions;

public class AlwaysUpdatePrecondition : ITraceUpdatePrecondition
{
    public bool ShouldUpdate(TraceUpdatePlan plan)
    {
        return true;
    }
}
