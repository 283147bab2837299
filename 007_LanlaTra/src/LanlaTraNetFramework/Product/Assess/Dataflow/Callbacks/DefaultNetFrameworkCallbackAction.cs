/*
 * Logs a hooked method call described by a callback rule, running the logging inside an assess
 * scope whose mode is derived from the rule's IsScoped flag.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Callbacks
{
    public class DefaultNetFrameworkCallbackAction : IDataFlowAction
    {
        private readonly IAssessScopeHelper _assessScopeHelper;
        /// <summary>
        /// Rule name that CallbackActionFactory matches to build this action.
        /// </summary>
        public const string CallbackRuleName = "LoggerCallback";

        private CallbackMethodRule Rule { get; }


        public DefaultNetFrameworkCallbackAction(CallbackMethodRule callbackRule, IAssessScopeHelper assessScopeHelper)
        {
            _assessScopeHelper = assessScopeHelper;
            Rule = callbackRule;
        }

        public void Execute(ref DataFlowContext context)
        {
            // StartScope receives the negation of IsScoped, and the using block disposes the scope
            // right after logging, even if logging throws.
            using (var sh = _assessScopeHelper.StartScope(!Rule.IsScoped))
            {
                DataFlowLoggingHelper.LogMethod(context, Rule);
            }
        }
    }
}
