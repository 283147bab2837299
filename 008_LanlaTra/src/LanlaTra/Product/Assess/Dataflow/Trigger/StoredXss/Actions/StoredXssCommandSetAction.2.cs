/*
 * Wraps another data-flow action and, after it runs, reports the command text of the DbCommand
 * instance to the stored XSS manager with the command's runtime type.
 */
using LanlaTra.Instrumentation;
using System.Data.Common;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Actions
{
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
            // The wrapped action runs first, so the reported text is read only after it.
            _action.Execute(ref context);
            DbCommand cmd = context.ThisObject as DbCommand;
            string query = cmd?.CommandText;
            // Skipped when the instance is not a DbCommand or its CommandText is null.
            if (query != null)
            {
                _manager.OnCommandSet(query, cmd.GetType());
            }
        }
    }
}
