using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Source.Cancellation
{
    public interface ISourceCancelCondition
    {
        bool ShouldCancelSource(ref DataflowContext context);
    }
}
