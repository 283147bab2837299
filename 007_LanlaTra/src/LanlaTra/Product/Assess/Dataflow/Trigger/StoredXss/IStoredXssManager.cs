/*
 * Hooks for stored-XSS tracking: OnCommandSet receives command text, and OnCommandExecuted
 * receives the reader, database key, tainted parameter names and request URL. OnReadExecuted
 * returns a result for each column index, and OnGetName ties a column name to its index.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public interface IStoredXssManager
    {
        void OnCommandSet(string commandText, Type dbCommandType);

        void OnCommandExecuted(
            object dataReader,
            string databaseKey,
            string commandText,
            Type dbCommandType,
            IEnumerable<string> taintedDbParameterNames,
            string requestUrl);

        StoredXssResult OnReadExecuted(object dataReader, int columnIndex);

        void OnGetName(object dataReader, string columnName, int columnIndex);
    }
}
