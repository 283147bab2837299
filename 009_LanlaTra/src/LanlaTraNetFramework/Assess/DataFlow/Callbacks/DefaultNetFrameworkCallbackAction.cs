/*
 * Fallback action for callback rules with no dedicated handler: it logs the hooked method call
 * together with its rule.
 */
using DalteNo.Policy;
using LanlaTra.Assess;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Assess.DataFlow.Callbacks
{
    public class DefaultNetFrameworkCallbackAction : IDataFlowAction
    {
        private readonly IAssessContext assessContext;
        private readonly CallbackMethodRule callbackRule;

        private CallbackMethodRule CallbackRule => callbackRule;

        public DefaultNetFrameworkCallbackAction(CallbackMethodRule callbackRule, IAssessContext assessContext)
        {
            this.assessContext = assessContext;
            this.callbackRule = callbackRule;
        }

        public void Execute(ref DataFlowContext context)
        {
            // The logging runs inside a ScopeHelper on the assess context, built with the negation
            // of the rule's IsScoped flag. The scope is disposed once the logging call returns or
            // throws.
            using (new ScopeHelper(assessContext, !CallbackRule.IsScoped))
            {
                DataFlowLoggingHelper.LogMethod(context, CallbackRule);
            }
        }
    }
}
