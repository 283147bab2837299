/*
 * Gives no command-injection trigger action on .NET Framework: CreateTriggerActionHandler returns
 * null for every rule, whatever the rule holds.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Trigger.CmdInjection;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Trigger.CmdInjection
{
    public class NetFrameworkCmdInjectionTriggerActionFactory : ICmdInjectionTriggerActionFactory
    {
        public IDataFlowAction CreateTriggerActionHandler(TriggerRule rule)
        {
            return null;
        }
    }
}
