using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Actions
{
    /// <summary>
    /// For command set, we run the wrapped action and then hand the command text and the command type
    /// to the stored XSS manager.
    /// </summary>
    public class StoredXssCommandSetAction : IDataFlowAction
    {
        private readonly IDataFlowAction _action;
        private readonly IStoredXssManager _manager;

        public StoredXssCommandSetAction(IDataFlowAction action, IStoredXssManager manager)
        {
            _action  = action;
            _manager = manager;
        }

        public void Execute(ref DataFlowContext context)
        {
            // The wrapped action runs first, so the manager sees the text as set by it.
            _action.Execute(ref context);

            // Only DbCommand instances whose text is non-null are reported; other targets or a
            // null CommandText are skipped silently after the wrapped action ran.
            if (context.ThisObject is System.Data.Common.DbCommand command && command.CommandText is string text)
            {
                _manager.OnCommandSet(text, command.GetType());
            }
        }
    }
}
