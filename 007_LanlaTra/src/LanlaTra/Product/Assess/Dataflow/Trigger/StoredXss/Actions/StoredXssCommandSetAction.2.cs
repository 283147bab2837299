/*
 * Wraps another data-flow action and, after it runs, passes the command text and runtime type of a
 * DbCommand target to the stored-XSS manager, skipping non-commands and null text.
 */
using System.Data.Common;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Actions;

public class StoredXssCommandSetAction : IDataFlowAction
{
    private readonly IDataFlowAction _action;
    private readonly IStoredXssManager _manager;


    public StoredXssCommandSetAction(IDataFlowAction action, IStoredXssManager manager)
    {
        _action = action;
        _manager = manager;
    }
    
    public void Execute(ref DataFlowContext context)
    {
        // The wrapped action runs first, so the command text read below reflects anything it set.
        _action.Execute(ref context);

        if (context.ThisObject is DbCommand command && command.CommandText != null)
        {
            _manager.OnCommandSet(command.CommandText, command.GetType());
        }
    }
}
