using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    public interface ITriggerEvaluatorFactory
    {
        ITriggerEvaluator Create(TriggerRule rule);
    }
}
