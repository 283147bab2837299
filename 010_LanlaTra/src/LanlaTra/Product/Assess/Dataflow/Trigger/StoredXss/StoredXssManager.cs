/*
 * Detects stored cross-site scripting by following data through the database. When a command
 * executes, SQL analysis lists the columns it writes and the columns it reads. Tainted parameter
 * names that match written columns are recorded in a column taint registry under the database key.
 * The reader's read columns, command text and key are kept per data reader object, and column
 * names seen through GetName are stored by index. On each column read, the registry is asked about
 * that column, giving a tainted result or NoTaint, so reads only resolve for readers tracked by
 * OnCommandExecuted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DalteNo;
using DalteNo.Logs;
using NLog;
using static DalteNo.Logs.Log;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    /// <summary>
    /// Keeps no state of its own beyond the three collaborators; all taint and reader state lives
    /// in the registry and the reader repository, which it shares across calls.
    /// </summary>
    public class StoredXssManager : IStoredXssManager
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("StoredXssManager");

        private readonly IPreemptiveStoredXssSqlAnalyzer _analyzer;

        private readonly IColumnTaintRegistry _taintRegistry;

        private readonly DataReaderContextRepository _readerContextRepository;

        public StoredXssManager(
            IPreemptiveStoredXssSqlAnalyzer analyzer,
            IColumnTaintRegistry taintRegistry,
            DataReaderContextRepository readerContextRepository)
        {
            _analyzer = analyzer;
            _taintRegistry = taintRegistry;
            _readerContextRepository = readerContextRepository;
        }

        /// <summary>
        /// Triggered pre-emptively, assessing the potential for a call to an associated callback is likely.
        /// </summary>
        /// <param name="commandText">the text, as it is now.</param>
        /// <param name="dbCommandType">the command type.</param>
        public void OnCommandSet(string commandText, Type dbCommandType)
        {
            // Only forwards the text to the analyzer; nothing in this class uses what the
            // pre-emptive walk produces.
            _analyzer.PreemptiveWalk(commandText, dbCommandType);
        }

        /// <summary>
        /// Any outcome other than a successful analysis leaves the reader untracked, so later reads
        /// on it log that no DataReader is known and return NoTaint.
        /// </summary>
        public void OnCommandExecuted(
            object dataReader,
            string databaseKey,
            string commandText,
            Type dbCommandType,
            IEnumerable<string> taintedDbParameterNames,
            string requestUrl)
        {
            // Tainted parameter columns are not actually specific to what the parameter refers to.
            if (_analyzer.Walk(commandText, dbCommandType) is SuccessfulStoredXssSqlAnalysisOutcome outcome)
            {
                // The context part is used only in the warning text below; stored values are the
                // written columns, accessed values the read columns.
                var (storedValues, accessedValues, outcomeContext) = outcome;

                Logger.Trace(() =>
                    $"Analysis was a success. (Stored: [{string.Join(", ", storedValues.Select(x => x))}], " +
                    $"Accessed: [{string.Join(", ", accessedValues.Select(x => x))}])");

                // Check to see if any value is tainted in the database.
                // Add any found as taints to our registry based upon the DataReader we give it.
                foreach (var taintedParameterName in taintedDbParameterNames)
                {
                    // Every tainted name is compared with every stored value, so one parameter
                    // bound to several written columns taints each of them; the comparison ignores
                    // case, so "@Name" matches a stored value of "@NAME".
                    foreach (var storedValue in storedValues)
                    {
                        if (string.Equals(taintedParameterName, storedValue.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Trace(() =>
                                $"The usage of tainted parameter '{Mask(taintedParameterName)}' taints " +
                                $"column '{Mask(storedValue)}' (Database Key: '{Mask(databaseKey)}').");

                            // The registry entry needs both a column and a table, while the schema
                            // may be null and is passed as it stands.
                            if (storedValue.Column != null && storedValue.Table != null)
                            {
                                _taintRegistry.AddTaintedColumn(
                                    databaseKey,
                                    storedValue.Column,
                                    storedValue.Schema,
                                    storedValue.Table,
                                    commandText,
                                    requestUrl);
                            }
                            else
                            {
                                // The exception is thrown and caught at once so that the warning
                                // is logged as an exception with a stack trace; the loop then goes
                                // on with the next stored value.
                                try
                                {
                                    throw new Exception(
                                        "Assertion failed, invalid state detected. " +
                                        $"(Column unknown: {storedValue.Column == null}, " +
                                        $"Table unknown: {storedValue.Table == null}, " +
                                        $"Context: '{outcomeContext}')");
                                }
                                catch (Exception e)
                                {
                                    Logger.Warn(e);
                                }
                            }
                        }
                    }
                }

                // The context is built even when no parameter matched, so reads from this command
                // still check columns tainted by earlier commands.
                var context = new CommandExecutionContext(accessedValues, commandText, databaseKey);

                // The reader object itself is the key, so later OnGetName and OnReadExecuted calls
                // must pass the same instance.
                _readerContextRepository.TrackReader(dataReader, context);
            }
        }

        /// <summary>
        /// Names are recorded by index because a splat query's analysis holds no column names, and
        /// reads on such a query resolve the name from this record.
        /// </summary>
        public void OnGetName(object dataReader, string columnName, int columnIndex)
        {
            Logger.Trace(() => $"Intercepted column name '{Mask(columnName)}' at column {columnIndex}.");

            _readerContextRepository.TrackReaderColumn(dataReader, columnName, columnIndex);
        }

        /// <summary>
        /// Chooses between two lookups: the splat path when the analysis holds a single splat read
        /// value, otherwise a match on column index; both end in a registry query by database key,
        /// column, schema and table.
        /// </summary>
        public StoredXssResult OnReadExecuted(object dataReader, int columnIndex)
        {
            if (_readerContextRepository.TryGetReaderContext(dataReader, out var context))
            {
                // With more than one read value the splat path is skipped, and the index match
                // below ignores splat entries, so a splat mixed with named columns can only match
                // its named columns.
                if (context.AnalysisOutcome.Count == 1)
                {
                    // A lot of ADO.NET providers provide * when operating on instances like SqlCommand.
                    var currentAnalysed = context.AnalysisOutcome.First();

                    if (currentAnalysed != null && currentAnalysed.IsSplat)
                    {
                        // Attempt to grab the intercepted name by index.
                        // We will use this value in place of an unknown sql column.
                        if (_readerContextRepository.TryGetReaderColumnByIndex(
                            dataReader, columnIndex, out var assumedColumnName))
                        {
                            Logger.Trace(() =>
                                $"Splat usage detected, augmenting analysis with intercepted column {columnIndex}, " +
                                $"named '{Mask(assumedColumnName)}'.");

                            // The intercepted name stands in for the column, and schema and table
                            // come from the single splat entry, so every column of the reader is
                            // checked against the same table.
                            if (_taintRegistry.GetTaintedColumn(
                                    context.TriggeringDatabaseKey,
                                    assumedColumnName,
                                    currentAnalysed.Schema,
                                    currentAnalysed.Table) is IsTaintedColumnResult { } containsResultSplat)
                            {
                                var (splatSqlText, splatRequestUrl, splatTime) = containsResultSplat;

                                return CreateTaintResult(
                                    columnIndex,
                                    currentAnalysed.Schema,
                                    currentAnalysed.Table,
                                    assumedColumnName,
                                    splatTime,
                                    context,
                                    splatSqlText,
                                    splatRequestUrl);
                            }
                        }
                        else
                        {
                            Logger.Trace(
                                () => $"Splat usage detected, but no column name was intercepted for column " +
                                      $"{columnIndex}. Tainted columns are unavailable.");
                        }

                        // A splat query returns here whether or not a name was found, so it never
                        // reaches the index match below.
                        return StoredXssResult.NoTaint;
                    }
                }

                // Matching is by position only: a read at columnIndex 2 uses the first non-splat
                // entry whose ColumnIndex is 2, whatever name the reader reports for that column.
                var matchedColumn =
                    context.AnalysisOutcome.FirstOrDefault(x => x.ColumnIndex == columnIndex && !x.IsSplat);

                if (matchedColumn != null)
                {
                    Logger.Trace(() => $"Checking column '{Mask(matchedColumn)}' for taints.");

                    if (_taintRegistry.GetTaintedColumn(
                            context.TriggeringDatabaseKey, matchedColumn.Column, matchedColumn.Schema, matchedColumn.Table) is IsTaintedColumnResult { } containsResult)
                    {
                        var (sourceSqlText, sourceRequestUrl, taintTime) = containsResult;

                        return CreateTaintResult(columnIndex, matchedColumn.Schema, matchedColumn.Table, matchedColumn.Column, taintTime, context, sourceSqlText, sourceRequestUrl);
                    }
                }
                else
                {
                    Logger.Trace(() => $"Column index {columnIndex} does not exist in our input analysis, " +
                                       $"sql analysis may be incomplete (or column references no table sources).");
                }
            }
            else
            {
                Logger.Debug(() => "No known DataReader during reader read.");
            }

            // We do not know if this result is a taint.
            return StoredXssResult.NoTaint;
        }

        /// <summary>
        /// Combines the command now reading the value with the earlier SQL text, request URL and
        /// time that tainted the column, naming the column as table.column for the report.
        /// </summary>
        private static StoredXssResult CreateTaintResult(int columnIndex, string matchedColumnSchema, string matchedColumnTable,
            string matchedColumnColumn, DateTimeOffset dateTimeOffset, CommandExecutionContext context,
            string sourceSqlText, string sourceRequestUrl)
        {
            var tableFullName = GetFullTableName(matchedColumnSchema, matchedColumnTable);

            Logger.Trace(() =>
                $"Column index {columnIndex} with name '{Mask(tableFullName)}.{Mask(matchedColumnColumn)}' " +
                $"was tainted at '{dateTimeOffset:O}' (Database Key: '{context.TriggeringDatabaseKey}').");

            return new TaintedStoredXssResult(context.TriggeringCommandText, sourceSqlText,
                dateTimeOffset, sourceRequestUrl, tableFullName, matchedColumnColumn);
        }

        /// <summary>
        /// A schema of "dbo" and a table of "Users" give "dbo.Users"; with a null schema only
        /// "Users" is returned.
        /// </summary>
        private static string GetFullTableName(string schema, string table)
        {
            var sb = new StringBuilder();
            if (schema != null)
            {
                sb.Append(schema).Append(".");
            }

            sb.Append(table);

            return sb.ToString();
        }
    }
}
