/*
 * Answers every command-injection trigger rule with a null handler, so no trigger action is
 * created through this factory.
 */
using LanlaTra.Product.Assess.DataFlow.Trigger.CmdInjection;
using LanlaTra.Instrumentation; 
using LanlaTra.Instrumentation.Policy.DataFlow;

namespace LanlaTraNetFramework.Assess.DataFlow.Trigger.CmdInjection
{
    /// <summary>
    /// Returns no trigger action handler
    /// </summary>
    public class NetFrameworkCmdInjectionTriggerActionFactory: ICmdInjectionTriggerActionFactory
    {
        public IDataFlowAction CreateTriggerActionHandler(TriggerRule rule)
        {
            return null;
        }
        
    }
}
