using LanlaTra.DataFlow;

namespace LanlaTra.ActionMap
{
    /// <summary>
    /// Action that disables a rule by doing nothing in place of its original action.
    /// </summary>
    public class DisableRuleAction : IDataFlowAction
    {
        /// <summary>
        /// The action that was being executed in the Action-Map prior to the
        /// instantiating the DisableRuleAction.
        /// </summary>
        public IDataFlowAction OriginalAction { get; }

        public DisableRuleAction(IDataFlowAction originalAction)
        {
            // Kept so the replaced action can be recovered later; it is never invoked here.
            OriginalAction = originalAction;
        }

        /// <summary>
        /// Does nothing, so the rule produces no data-flow effect while disabled.
        /// </summary>
        public void Execute(ref DataFlowContext context) { /* intentionally left blank */ }
    }
}
