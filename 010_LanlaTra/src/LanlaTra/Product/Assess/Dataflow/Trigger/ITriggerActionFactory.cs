using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    public interface ITriggerActionFactory
    {
        IDataflowAction Create(TriggerRule rule);
    }
}
