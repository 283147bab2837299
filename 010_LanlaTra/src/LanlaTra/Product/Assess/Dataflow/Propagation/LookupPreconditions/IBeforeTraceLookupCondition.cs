using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    public interface IBeforeTraceLookupCondition
    {
        bool ShouldCancelPropagation(ref DataflowContext context, object target);
    }
}
