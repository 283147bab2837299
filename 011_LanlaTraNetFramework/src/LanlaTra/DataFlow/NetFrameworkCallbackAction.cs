/*
 * Runs the action for a matched callback-method rule: Execute logs the method through
 * DataFlowLoggingHelper inside a ScopeHelper over the assess context, passing the negation of the
 * rule's IsScoped flag.
 */
using DalteNo.Policy;
using LanlaTra.Model;

namespace LanlaTra.DataFlow
{
    public class NetFrameworkCallbackAction : IDataFlowAction
    {
        private CallbackMethodRule Rule { get; set; }
        private readonly IAssessContext _assessContext;

        public NetFrameworkCallbackAction(CallbackMethodRule callbackRule, IAssessContext assessContext)
        {
            _assessContext = assessContext;
            Rule = callbackRule;
        }

        public void Execute(ref DataFlowContext context)
        {
            using (new ScopeHelper(_assessContext, !Rule.IsScoped))
            {
                DataFlowLoggingHelper.LogMethod(context, Rule);
            }
        }
    }
}
