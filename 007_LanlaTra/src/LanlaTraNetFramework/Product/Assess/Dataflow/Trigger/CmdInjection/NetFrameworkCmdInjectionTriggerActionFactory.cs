/*
 * Implements the command-injection trigger action factory; CreateTriggerActionHandler ignores the
 * rule it receives and returns null on every call.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Trigger.CmdInjection;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.CmdInjection
{
    public class NetFrameworkCmdInjectionTriggerActionFactory : ICmdInjectionTriggerActionFactory
    {
        public IDataflowAction CreateTriggerActionHandler(TriggerRule rule)
        {
            return null;
        }
    }
}
