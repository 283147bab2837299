/*
 * Detects stored XSS by linking database writes of tainted data to later reads of the same column.
 * When a command runs, the analyzer's result is checked against the names of the tainted
 * parameters: each match marks a schema, table and column as tainted in the registry, and the
 * reader is then registered with the columns the command reads. OnGetName records the name of each
 * column index, which is only needed when a read is a single splat. OnReadExecuted resolves the
 * column index to a column, asks the registry, and returns either a TaintedStoredXssResult or
 * NoTaint. For a reader, OnCommandExecuted must run before any read, or every read returns
 * NoTaint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DalteNo.Logs;

using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    /// <summary>
    /// Holds no mutable state of its own; taints and reader contexts live in the injected registry
    /// and repository, so they outlast single commands.
    /// </summary>
    public class StoredXssManager : IStoredXssManager
    {
        private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("StoredXssManager");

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
        /// Forwards the command text to the analyzer's preemptive walk and ignores any result it
        /// may have.
        /// </summary>
        public void OnCommandSet(string commandText, Type dbCommandType)
        {
            _analyzer.PreemptiveWalk(commandText, dbCommandType);
        }

        public void OnCommandExecuted(object dataReader,
                                      string databaseKey,
                                      string commandText,
                                      Type dbCommandType,
                                      IEnumerable<string> taintedDbParameterNames,
                                      string requestUrl
            )
        {
            var result = _analyzer.Walk(commandText, dbCommandType);
            // Any outcome other than success records no taint and leaves the reader untracked, so
            // later reads on it log "No known DataReader" and return NoTaint.
            if (result is not SuccessfulStoredXssSqlAnalysisOutcome success)
            {
                return;
            }

            success.Deconstruct(out var storedValues, out var accessedValues, out var formattedSuccessString);

            Logger.Trace(() => $"Analysis was a success. (Stored: [{string.Join(", ", storedValues.Select(x => x))}], " +
                               $"Accessed: [{string.Join(", ", accessedValues.Select(x => x))}])");

            // Every tainted parameter is checked against every stored value, ignoring case, so
            // '@Comment' matches a stored value of '@comment'. One parameter matching several
            // stored values taints each of their columns.
            foreach (var taintedParameterName in taintedDbParameterNames)
            {
                foreach (var storedValue in storedValues)
                {
                    if (!string.Equals(taintedParameterName, storedValue.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    Logger.Trace(() => $"The usage of tainted parameter '{taintedParameterName.Mask()}' " +
                                       $"taints column '{storedValue.Mask()}' (Database Key: '{databaseKey.Mask()}').");

                    // Assumption: A tainted parameter in the context of an update statement taints the
                    // column this parameter relates to.
                    if (storedValue.Column is null || storedValue.Table is null)
                    {
                        // The exception is thrown and caught at once only so that the warning
                        // carries it. Only this stored value is skipped, and the loops go on.
                        try
                        {
                            throw new Exception("Assertion failed, invalid state detected. " +
                                                $"(Column unknown: {storedValue.Column is null}, " +
                                                $"Table unknown: {storedValue.Table is null}, " +
                                                $"Context: '{formattedSuccessString}')");
                        }
                        catch(Exception ex)
                        {
                            Logger.Warn(ex);
                            continue;
                        }
                    }

                    // The schema may be null and is passed on as it is; the registry entry keeps
                    // the writing SQL and request URL so a later read can report its source.
                    _taintRegistry.AddTaintedColumn(databaseKey,
                                                    storedValue.Column,
                                                    storedValue.Schema,
                                                    storedValue.Table,
                                                    commandText,
                                                    requestUrl);
                }
            }

            // The reader is tracked even when no parameter was tainted, so reads from any analyzed
            // query are checked against columns tainted by earlier commands.
            var commandExecutionContext = new CommandExecutionContext(
                accessedValues,
                commandText,
                databaseKey);
            _readerContextRepository.TrackReader(dataReader, commandExecutionContext);
        }

        /// <summary>
        /// This is called when we GET the name of a column.
        /// </summary>
        public void OnGetName(object dataReader, string columnName, int columnIndex)
        {
            Logger.Trace(() => $"Intercepted column name '{columnName.Mask()}' at column {columnIndex}.");
            _readerContextRepository.TrackReaderColumn(dataReader, columnName, columnIndex);
        }

        /// <summary>
        /// Returns NoTaint for unknown readers, for unmatched indexes, and for columns the registry
        /// does not report as tainted.
        /// </summary>
        public StoredXssResult OnReadExecuted(object dataReader, int columnIndex)
        {
            if (_readerContextRepository.TryGetReaderContext(dataReader, out var readerContext))
            {
                AccessedValue matchedColumn;

                // Only an outcome of exactly one entry that is a splat takes this branch. The
                // column name then comes from OnGetName, and the schema and table come from the
                // splat entry. An outcome that has a splat among other entries falls through to
                // the lookup by index, which skips splats.
                if (readerContext.AnalysisOutcome.Count is 1 && (matchedColumn = readerContext.AnalysisOutcome.First()) is { IsSplat: true })
                {
                    if (_readerContextRepository.TryGetReaderColumnByIndex(dataReader, columnIndex, out var assumedColumnName))
                    {
                        Logger.Trace(() => $"Splat usage detected, augmenting analysis with intercepted column {columnIndex}, named '{assumedColumnName.Mask()}'.");
                        // Any registry result other than IsTaintedColumnResult matches no case and
                        // falls through to NoTaint.
                        switch (_taintRegistry.GetTaintedColumn(
                                    readerContext.TriggeringDatabaseKey,
                                    assumedColumnName,
                                    matchedColumn.Schema,
                                    matchedColumn.Table))
                        {
                            case IsTaintedColumnResult taintedColumn:
                                return CreateTaintResult(
                                    columnIndex: columnIndex,
                                    matchedColumnSchema: matchedColumn.Schema,
                                    matchedColumnTable: matchedColumn.Table,
                                    matchedColumnColumn: assumedColumnName,
                                    dateTimeOffset: taintedColumn.DateTimeOffset,
                                    context: readerContext,
                                    sourceSqlText: taintedColumn.SourceSqlText,
                                    sourceRequestUrl: taintedColumn.SourceRequestUrl);
                        }
                    }
                    else
                    {
                        Logger.Trace(() => $"Splat usage detected, but no column name was intercepted for column {columnIndex}." +
                                           " Tainted columns are unavailable.");
                    }

                    return StoredXssResult.NoTaint;
                }

                // Takes the first non-splat entry whose ColumnIndex equals the index being read;
                // duplicate indexes after it are ignored.
                var matchedColumnFromIndex = readerContext.AnalysisOutcome.FirstOrDefault(
                    x => x.ColumnIndex == columnIndex && !x.IsSplat);

                if(matchedColumnFromIndex is null)
                {
                    Logger.Trace(() => $"Column index {columnIndex} does not exist in our input analysis, " +
                                       "sql analysis may be incomplete (or column references no table sources).");
                    return StoredXssResult.NoTaint;
                }

                Logger.Trace(() => $"Checking column '{matchedColumnFromIndex.Mask()}' for taints.");

                switch (_taintRegistry.GetTaintedColumn(
                            readerContext.TriggeringDatabaseKey,
                            matchedColumnFromIndex.Column,
                            matchedColumnFromIndex.Schema,
                            matchedColumnFromIndex.Table))
                {
                    case IsTaintedColumnResult taintedColumn:
                        return CreateTaintResult(
                            columnIndex: columnIndex,
                            matchedColumnSchema: matchedColumnFromIndex.Schema,
                            matchedColumnTable: matchedColumnFromIndex.Table,
                            matchedColumnColumn: matchedColumnFromIndex.Column,
                            dateTimeOffset: taintedColumn.DateTimeOffset,
                            context: readerContext,
                            sourceSqlText: taintedColumn.SourceSqlText,
                            sourceRequestUrl: taintedColumn.SourceRequestUrl);
                }

            }
            else
            {
                Logger.Debug(() => "No known DataReader during reader read.");
            }

            return StoredXssResult.NoTaint;
        }

        /// <summary>
        /// Combines the reading command (the trigger) with the writing command's SQL, time and
        /// request URL taken from the registry.
        /// </summary>
        private static StoredXssResult CreateTaintResult(
            int columnIndex,
            string matchedColumnSchema,
            string matchedColumnTable,
            string matchedColumnColumn,
            DateTimeOffset dateTimeOffset,
            CommandExecutionContext context,
            string sourceSqlText,
            string sourceRequestUrl)
        {
            var tableFullName = GetFullTableName(matchedColumnSchema, matchedColumnTable);
            Logger.Trace(() => $"Column index {columnIndex} with name '{tableFullName.Mask()}.{matchedColumnColumn.Mask()}' " +
                               $"was tainted at '{dateTimeOffset:O}' (Database Key: '{context.TriggeringDatabaseKey}').");

            return new TaintedStoredXssResult(
                triggeringSqlText: context.TriggeringCommandText,
                sourceSqlText: sourceSqlText,
                dateTimeOffset: dateTimeOffset,
                requestUrl: sourceRequestUrl,
                table: tableFullName,
                column: matchedColumnColumn);
        }

        /// <summary>
        /// Schema "dbo" with table "Posts" gives "dbo.Posts"; a null schema gives just "Posts".
        /// </summary>
        private static string GetFullTableName(string schema, string table)
        {
            var builder = new StringBuilder();
            if (schema is not null)
            {
                builder.Append(schema).Append(".");
            }

            builder.Append(table);
            return builder.ToString();
        }
    }
}
