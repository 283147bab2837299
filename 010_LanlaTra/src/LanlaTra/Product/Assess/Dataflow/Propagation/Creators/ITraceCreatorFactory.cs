using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    public interface ITraceCreatorFactory
    {
        ITraceCreator Create(PropagatorRule rule);
    }
}
