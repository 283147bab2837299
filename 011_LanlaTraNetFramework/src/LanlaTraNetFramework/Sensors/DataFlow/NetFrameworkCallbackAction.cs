/*
 * Implements a data-flow action that logs each invocation against its callback rule, wrapping the
 * logging in a ScopeHelper built from the stored assess context.
 */
namespace LanlaTraNetFramework.Sensors.DataFlow
{
    using LanlaTra.DataFlow;
    using LanlaTra;
    using DalteNo.Policy;
    using LanlaTra.Model;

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
            // The helper receives the inverse of the rule's IsScoped flag and is disposed as soon
            // as logging returns, even if logging throws.
            using (new ScopeHelper(_assessContext, !Rule.IsScoped))
            {
                DataFlowLoggingHelper.LogMethod(context, Rule);
            }
        }

    }
}
