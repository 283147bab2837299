/*
 * Forwards a column name returned from a DbDataReader, together with its ordinal and the reader,
 * to the stored-XSS manager.
 */
using System.Data.Common;
using DalteNo.Logs;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions
{
    public class StoredXssReaderGetColumnNameAction : IDataFlowAction
    {
        private readonly IStoredXssManager _manager;

        public StoredXssReaderGetColumnNameAction(IStoredXssManager manager)
        {
            _manager = manager;
        }

        /// <summary>
        /// Returns without notifying the manager unless the returned value is a string and the
        /// called object is a DbDataReader.
        /// </summary>
        private void ProcessExecuteReader(object contextReturnObject, object contextThisObject, int ordinal)
        {
            var returnString = contextReturnObject as string;
            if (returnString == null) return;
            var reader = contextThisObject as DbDataReader;
            if (reader == null) return;

            _manager.OnGetName(reader, returnString, ordinal);
        }
    }
}
