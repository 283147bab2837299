using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Lookups
{
    public interface ITraceLookupFactory
    {
        ITraceLookup Create(PropagatorRule rule);
    }
}
