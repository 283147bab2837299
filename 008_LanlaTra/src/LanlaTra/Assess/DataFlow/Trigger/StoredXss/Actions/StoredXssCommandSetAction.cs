using System.Data.Common;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions;

/// <summary>
///     An action that allows us to track when the CommandText property is set on <see cref="DbCommand" />.
/// </summary>
public class StoredXssCommandSetAction : IDataFlowAction
{
    /// <summary>
    ///     The action to be executed by this action.
    /// </summary>
    private readonly IDataFlowAction _action;

    /// <summary>
    ///     A reference to the manager to perform business logic via.
    /// </summary>
    private readonly IStoredXssManager _manager;

    /// <summary>
    ///     Instantiates a new instance.
    /// </summary>
    /// <param name="action">The action to be executed by this action.</param>
    public StoredXssCommandSetAction(IDataFlowAction action, IStoredXssManager manager)
    {
        _action = action;
        _manager = manager;
    }

    /// <summary>
    ///     Each DataFlowTriggerAction should define an Execute method where the core functionality of the action occurs
    ///     when called. There is no requirement or limitation on what an action can do.
    /// </summary>
    public void Execute(ref DataFlowContext context)
    {
        // The wrapped action runs first, so the command text and object seen below reflect its
        // effects before the manager is told.
        _action.Execute(ref context);

        // Only a DbCommand with non-null CommandText is reported; a null text or any other object
        // is skipped without notifying the manager.
        if (context.ThisObject is DbCommand { CommandText: { } commandText } dbCommand)
        {
            // The runtime type is passed, not DbCommand, so the manager receives the concrete
            // provider command type.
            _manager.OnCommandSet(commandText, dbCommand.GetType());
        }
    }
}
