/*
 * A do-nothing action that keeps the action it replaced, so a disabled rule can get that action
 * back later.
 */
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Actions
{
    public class DisableRuleAction: IDataFlowAction {
        public IDataFlowAction OriginalAction { get; }

        public DisableRuleAction(IDataFlowAction originalAction)
        {
            OriginalAction = originalAction;
        }

        public void Execute(ref DataFlowContext context) {
        }
    }
}
