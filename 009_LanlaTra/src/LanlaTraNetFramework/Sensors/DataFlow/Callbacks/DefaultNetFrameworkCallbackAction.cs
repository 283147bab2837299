/*
 * Fallback data-flow action that logs the intercepted method against its callback rule, inside a
 * ScopeHelper built on the assess context.
 */
using DalteNo.Policy;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Callbacks
{
    public class DefaultNetFrameworkCallbackAction : IDataFlowAction
    {
        private readonly IAssessContext assessContext;
        private CallbackMethodRule callbackRule;

        public DefaultNetFrameworkCallbackAction(CallbackMethodRule callbackRule, IAssessContext assessContext)
        {
            this.assessContext = assessContext;
            this.callbackRule = callbackRule;
        }

        public void Execute(ref DataFlowContext context)
        {
            // The helper gets the inverse of the rule's IsScoped flag; the using block disposes it
            // after logging, even if logging throws.
            using (new ScopeHelper(assessContext, !callbackRule.IsScoped))
            {
                DataFlowLoggingHelper.LogMethod(context, callbackRule);
            }
        }
    }
}
