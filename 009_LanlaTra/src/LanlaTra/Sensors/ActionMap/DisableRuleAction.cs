using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Sensors.ActionMap
{
    /// <summary>
    /// The DisableRuleAction action does nothing when executed. It stands
    /// in for the action of a rule that was disabled by configuration and
    /// keeps a copy of the original IDataFlowAction so that it can be
    /// restored when the rule is enabled again.
    /// </summary>
    public class DisableRuleAction : IDataFlowAction
    {
        /// <summary>
        /// The action that was replaced. It is restored as it stands when the rule is enabled
        /// again.
        /// </summary>
        public IDataFlowAction OriginalAction { get; }

        public DisableRuleAction(IDataFlowAction originalAction)
        {
            OriginalAction = originalAction;
        }

        public void Execute(ref DataFlowContext context)
        {
            
        }
    }
}
