/*
 * Decorates another dataflow action: once that action has run, a DbCommand receiver's non-null SQL
 * text and concrete runtime type are passed to the stored XSS manager.
 */
using System.Data.Common;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Actions;

public class StoredXssCommandSetAction : IDataflowAction
{
	public StoredXssCommandSetAction(
		IDataflowAction action,
		IStoredXssManager manager)
	{
		_action = action;
		_manager = manager;
	}

	public void Execute(ref DataflowContext context)
	{
		// The wrapped action runs first, and the manager call always follows it.
		this._action.Execute(ref context);

		if (context.ThisObject is DbCommand command &&
			command.CommandText is not null)
		{
			this._manager.OnCommandSet(command.CommandText, command.GetType());
		}
	}

	private readonly IDataflowAction _action;
	private readonly IStoredXssManager _manager;
}
