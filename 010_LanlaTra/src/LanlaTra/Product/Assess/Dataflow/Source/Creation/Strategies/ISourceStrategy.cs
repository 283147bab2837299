using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
    public interface ISourceStrategy
    {
        void Execute(SourceRule rule, ref DataflowContext context, object target);
    }
}
