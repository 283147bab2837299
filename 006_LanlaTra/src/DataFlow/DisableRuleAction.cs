/*
 * Replaces a rule's action with a no-op Execute, keeping the wrapped action in OriginalAction for
 * later restoration.
 */
namespace LanlaTra.DataFlow
{
    public class DisableRuleAction : IDataFlowAction
    {
        public IDataFlowAction OriginalAction { get; private set; }

        public DisableRuleAction(IDataFlowAction originalAction)
        {
            OriginalAction = originalAction;
        }

        public void Execute(ref DataFlowContext context)
        {

        }
    }
}
