using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Source.Cancellation
{
    public interface ISourceCancelConditionFactory
    {
        ISourceCancelCondition Create(SourceRule rule);
    }
}
