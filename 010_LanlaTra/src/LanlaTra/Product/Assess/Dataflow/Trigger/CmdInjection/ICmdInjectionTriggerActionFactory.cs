using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.CmdInjection
{
    public interface ICmdInjectionTriggerActionFactory
    {
        IDataflowAction CreateTriggerActionHandler(TriggerRule rule);
    }
}
