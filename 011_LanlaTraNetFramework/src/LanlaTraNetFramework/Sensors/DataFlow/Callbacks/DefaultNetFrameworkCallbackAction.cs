/*
 * Fallback callback action that does no data-flow work of its own. Execute only logs the
 * intercepted method against its rule, inside a ScopeHelper whose flag is the inverse of the
 * rule's IsScoped.
 */
using DalteNo.Logs;
using DalteNo.Policy;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Callbacks
{
    public class DefaultNetFrameworkCallbackAction : IDataFlowAction
    {
        CallbackMethodRule rule;

        readonly IAssessContext assessContext;

        CallbackMethodRule Rule
        {
            get => this.rule;
            set => this.rule = value;
        }

        public DefaultNetFrameworkCallbackAction(CallbackMethodRule callbackRule, IAssessContext assessContext)
        {
            this.assessContext = assessContext;
            this.Rule = callbackRule;
        }

        /// <inheritdoc/>
        public void Execute(ref DataFlowContext context)
        {
            // The helper is disposed when Execute returns, after the log call. Its flag is true
            // when the rule is not scoped.
            using var helper = new ScopeHelper(this.assessContext, !this.Rule.IsScoped);
            DataFlowLoggingHelper.LogMethod(context, this.Rule);
        }
    }
}
