/*
 * Forwards each column name that a DbDataReader reports, together with its ordinal, to the stored
 * XSS manager.
 */
using System.Data.Common;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Actions
{
    public class StoredXssReaderGetColumnNameAction : IDataflowAction
    {
        private readonly IStoredXssManager _manager;

        public StoredXssReaderGetColumnNameAction(IStoredXssManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Runs after DbDataReader.GetName(int): the returned name belongs to the ordinal argument.
        /// </summary>
        public void Execute(ref DataflowContext context)
        {
            // The pattern match requires a boxed int as the first argument. A missing, null or
            // differently typed argument ends the call without reaching the manager.
            if (context.ParamArray != null && context.ParamArray.Length > 0 && context.ParamArray[0] is int ordinal)
            {
                ProcessExecuteReader(context.ReturnObject, context.ThisObject, ordinal);
            }
        }

        private void ProcessExecuteReader(object contextReturnObject, object contextThisObject, int ordinal)
        {
            var columnName = contextReturnObject as string;
            var dataReader = contextThisObject as DbDataReader;
            // A null name, or a receiver that is not a DbDataReader, is ignored.
            if (columnName == null || dataReader == null)
                return;

            _manager.OnGetName(dataReader, columnName, ordinal);
        }
    }
}
