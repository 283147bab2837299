
/*
 * Wraps another dataflow action but does nothing itself when executed; the wrapped action stays
 * reachable through OriginalAction and is never run here.
 */
namespace LanlaTra.Instrumentation.Actions
{
    public class DisableRuleAction : IDataflowAction
    {
        public IDataflowAction OriginalAction { get; }

        public DisableRuleAction(IDataflowAction originalAction)
        {
            OriginalAction = originalAction;
        }

        public void Execute(ref DataflowContext context)
        {
           // Do nothing
        }
    }
}
