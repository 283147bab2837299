/*
 * Forwards a column name read from a DbDataReader, together with the reader and the column
 * ordinal, to the stored XSS manager's OnGetName.
 */
using System.Data.Common;
using HttpRequest = LanlaTra.Model.Http.RequestData;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Actions
{
    using Instrumentation;

    public class StoredXssReaderGetColumnNameAction : IDataFlowAction
    {
        public StoredXssReaderGetColumnNameAction(IStoredXssManager manager)
        {
            _manager = manager;
        }

        private void ProcessExecuteReader(object contextReturnObject, object contextThisObject, int ordinal)
        {
            var columnName = contextReturnObject as string;
            var dbDataReader = contextThisObject as DbDataReader;

            // Nothing is forwarded unless the target is a DbDataReader and the returned value is a
            // string.
            if (dbDataReader != null && columnName != null)
            {
                _manager.OnGetName(dbDataReader, columnName, ordinal);
            }
        }

        private readonly IStoredXssManager _manager;
    }
}
