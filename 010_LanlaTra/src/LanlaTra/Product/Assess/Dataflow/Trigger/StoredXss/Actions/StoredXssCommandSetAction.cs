/*
 * Wraps another dataflow action and, after it runs, reports a DbCommand's non-null command text
 * and runtime command type to the stored-XSS manager.
 */
using System.Data.Common;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Actions
{
    public class StoredXssCommandSetAction : IDataflowAction
    {
        private readonly IDataflowAction _action;
		private readonly IStoredXssManager _manager;

        public StoredXssCommandSetAction(IDataflowAction action, IStoredXssManager manager)
        {
            _action = action;
			_manager = manager;
        }

        public void Execute(ref DataflowContext context)
        {
            // The wrapped action runs first, so the check below sees the context as that action
            // left it.
            _action.Execute(ref context);
			if(context.ThisObject is DbCommand dbCommand && dbCommand.CommandText != null)
				_manager.OnCommandSet(dbCommand.CommandText, dbCommand.GetType());
        }
    }
}
