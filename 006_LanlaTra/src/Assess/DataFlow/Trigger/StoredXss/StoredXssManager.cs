using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// Default implementation of the <see cref="IStoredXssManager"/>.
    /// </summary>
    public class StoredXssManager : IStoredXssManager
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("StoredXssManager");

        private readonly IStoredXssSqlAnalyzer _analyzer;
        private readonly IColumnTaintRegistry _taintRegistry;
        private readonly DataReaderToContextMap _readerToContextMap;

        public StoredXssManager(IStoredXssSqlAnalyzer analyzer, IColumnTaintRegistry taintRegistry, DataReaderToContextMap readerToContextMap)
        {
            _analyzer = analyzer;
            _taintRegistry = taintRegistry;
            _readerToContextMap = readerToContextMap;
        }

        /// <inheritdoc />
        public void OnCommandExecuted(
            object dataReader,
            string databaseKey,
            string commandText,
            Type? dbCommandType,
            IEnumerable<string> taintedDbParameterNames,
            string requestUrl)
        {
            // Analyze the SQL query to find tainted column instances
            if (_analyzer.Walk(commandText, dbCommandType) is SuccessfulStoredXssSqlAnalysisOutcome outcome)
            {
                // Reached only on a successful analysis. Otherwise no column is tainted and the
                // reader is never tracked, so every later read on it takes the warning path and
                // returns NoTaint.
                outcome.Deconstruct(out IReadOnlyCollection<StoredValue> storedValues, out IReadOnlyCollection<AccessedValue> accessedValues);

                Logger.Trace(() => $"Analysis was a success. (Stored: [{string.Join(", ", from x in storedValues select x)}], Accessed: [{string.Join(", ", from x in accessedValues select x)}])");

                // Record our possible stored columns
                foreach (string taintedParameterName in taintedDbParameterNames)
                {
                    foreach (StoredValue storedValue in storedValues)
                    {
                        // Parameter names match stored values case-insensitively. Every stored
                        // value that matches taints its column, and repeats are harmless because
                        // the registry keeps the first entry.
                        if (string.Equals(taintedParameterName, storedValue.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Trace(() => $"The usage of tainted parameter '{taintedParameterName}' taints column '{Log.Mask((storedValue.Schema ?? "<schema unknown>") + "." + storedValue.Table + "." + storedValue.Column)}'.");
                            // The database key stored here must equal TriggeringDatabaseKey at
                            // read time for the later lookup to find this column.
                            _taintRegistry.AddTaintedColumn(databaseKey, storedValue.Column, storedValue.Schema, storedValue.Table, commandText, requestUrl);
                        }
                    }
                }

                // Map the datareader to the outcome we've just analyzed for this command.
                // This allows us to effectively associate our analysis with multiple
                // follow up events in the same DataReader scope.
                CommandExecutionContext context = new CommandExecutionContext(accessedValues, commandText, databaseKey);
                // Executing again with a reader object that is already tracked makes this throw.
                _readerToContextMap.TrackReader(dataReader, context);
            }
        }

        /// <inheritdoc />
        public StoredXssResult OnReadExecuted(object dataReader, int columnIndex)
        {
            // Attempt to find the analysis we did when ExecuteReader was called and defer to that
            // (We may or may not have even parsed anything, just notified from the DataReader
            // that our ExecuteReader-driven context has changed)
            if (_readerToContextMap.TryGetReaderContext(dataReader, out CommandExecutionContext? commandExecutionContext))
            {
                // Find the AccessedValue that matches our column index that just got read
                // The column index matches with the resultset order given from the ExecuteReader
                // context earlier
                AccessedValue? matchedColumn = commandExecutionContext
                    .AnalysisOutcome
                    .FirstOrDefault(x => x.ColumnIndex == columnIndex);
    
                // We found a similar pair of [results index]:[ColumnIndex] in our triggering execution context
                if (matchedColumn != null)
                {
                    // Only the first accessed value with this index is checked. Later entries with
                    // the same index are ignored.
                    Logger.Trace(() => $"Checking column '{Log.Mask(matchedColumn)}' for taints.");

                    // Find if we have any record of this pair having been tainted by prior SQL operations
                    // also performed by our calling assessment instance
                    if (_taintRegistry.GetTaintedColumn(
                            commandExecutionContext.TriggeringDatabaseKey,
                            matchedColumn.Column,
                            matchedColumn.Schema,
                            matchedColumn.Table) is IsTaintedColumnResult(var taintingSql, var taintingUrl, var taintedAt))
                    {
                        // Only IsTaintedColumnResult matches the positional pattern. NotTainted
                        // falls through to NoTaint.
                        string? tableFullName = GetFullTableName(matchedColumn.Schema, matchedColumn.Table);
                        Logger.Trace(() => $"Column index {columnIndex} with name '{tableFullName}' was tainted at '{taintedAt:O}'.");
                        return new TaintedStoredXssResult(commandExecutionContext.TriggeringCommandText, taintingSql, taintedAt, taintingUrl, tableFullName, matchedColumn.Column);
                    }
                }
                else
                {
                    // Log that this column index isn't present in the analyzed command context
                    // this could happen if the command context is unavailable in some way (sql failure)
                    // or if the column doesn't directly refer to tables (literal columns, etc)
                    Logger.Trace(() => $"Column index {columnIndex} does not exist in our input analysis, sql analysis may be incomplete (or column references no table sources).");
                }
            }
            else
            {
                // This is reached when the command's analysis failed or its execution was never
                // seen for this reader.
                Logger.Warn(() => $"No known DataReader for this column of index {columnIndex}.");
            }

            // All untainted paths share the single NoTaint instance.
            return StoredXssResult.NoTaint;
        }

        /// <summary>
        /// Only a null schema is left out: ("dbo", "Users") gives "dbo.Users" and (null, "Users")
        /// gives "Users", but an empty schema gives ".Users".
        /// </summary>
        private string? GetFullTableName(string? schema, string table)
        {
            StringBuilder sb = new StringBuilder();
            if (schema != null)
            {
                sb.Append(schema).Append(".");
            }

            sb.Append(table);
            return sb.ToString();
        }
    }
}
