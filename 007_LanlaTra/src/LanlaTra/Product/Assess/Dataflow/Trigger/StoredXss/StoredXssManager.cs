/*
 * Connects database interceptors to column taint tracking for stored XSS detection. OnCommandSet
 * hands command text to a preemptive analysis. OnCommandExecuted walks the SQL again, records as
 * tainted every written column whose stored value names a tainted parameter, and ties the data
 * reader to the values the query reads. OnGetName records intercepted column names per reader, and
 * OnReadExecuted uses that reader context and the taint registry to decide whether the column just
 * read came from tainted input. Reads only find taints when OnCommandExecuted has already tracked
 * that reader, and a splat query also needs OnGetName to have run for the column read.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss;

  /// <summary>
  /// Manages SQL analysis and column tainting for stored XSS detection.
  /// 
  /// The interceptors call into this class to perform SQL analysis on commands and to detect/mark tainted columns during reader reads.
  ///
  /// No explicit locking in this class: operations rely on underlying repository/registry to be thread-safe.
  /// 
  /// </summary>
  public class StoredXssManager : IStoredXssManager
  {
    private static readonly ILogger Logger = NLogManager.CreateLogger("StoredXssManager");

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

    public void OnCommandSet(string commandText, Type dbCommandType)
    {
      _analyzer.PreemptiveWalk(commandText, dbCommandType);
    }

    public void OnCommandExecuted(
        object dataReader,
        string databaseKey,
        string commandText,
        Type dbCommandType,
        IEnumerable<string> taintedDbParameterNames,
        string requestUrl)
    {
      // Without a successful analysis nothing is marked and the reader is never tracked, so any
      // later OnReadExecuted on it logs an unknown reader and returns NoTaint.
      if (_analyzer.Walk(commandText, dbCommandType) is not SuccessfulStoredXssSqlAnalysisOutcome outcome)
      {
        return;
      }

      outcome.Deconstruct(out IReadOnlyCollection<StoredValue> storedValues, out IReadOnlyCollection<AccessedValue> accessedValues, out string analyzedSqlText);

      Logger.Trace(
          () => "Analysis was a success. " +
              $"(Stored: [{string.Join(", ", storedValues.Select(x => x))}], Accessed: [{string.Join(", ", accessedValues.Select(x => x))}])");

      // Each tainted parameter is checked against each stored value, so one parameter written to
      // two columns taints both; names match ignoring case, e.g. "@Name" matches "@name".
      foreach (string taintedParameterName in taintedDbParameterNames)
      {
        foreach (StoredValue storedValue in storedValues)
        {
          if (!string.Equals(taintedParameterName, storedValue.Value, StringComparison.OrdinalIgnoreCase))
          {
            continue;
          }

          Logger.Trace(
              () => $"The usage of tainted parameter '{Log.Mask(taintedParameterName)}' taints column '{Log.Mask(storedValue)}' (Database Key: '{Log.Mask(databaseKey)}').");

          // A column and a table are required to register a taint, while the schema may be null
          // and is passed on as is.
          if (storedValue.Column is not null && storedValue.Table is not null)
          {
            // Need to track this as tainted
            _taintRegistry.AddTaintedColumn(databaseKey, storedValue.Column, storedValue.Schema, storedValue.Table, commandText, requestUrl);
          }
          else
          {
            try
            {
              // The exception is thrown and caught at once only so it reaches the log as a
              // warning; the loop then goes on with the next stored value.
              throw new Exception(
                  "Assertion failed, invalid state detected. "
                  + $"(Column unknown: {storedValue.Column == null}, "
                  + $"Table unknown: {storedValue.Table == null}, "
                  + $"Context: '{analyzedSqlText}')");
            }
            catch (Exception e)
            {
              Logger.Warn(e);
            }
          }
        }
      }

      // The reader is tracked even when no parameter was tainted, because its reads can still
      // return columns tainted by earlier commands under the same database key.
      CommandExecutionContext instrumentedCommandContext = new(accessedValues, commandText, databaseKey);
      _readerContextRepository.TrackReader(dataReader, instrumentedCommandContext);
    }

    public void OnGetName(object dataReader, string columnName, int columnIndex)
    {
      Logger.Trace(() => $"Intercepted column name '{Log.Mask(columnName)}' at column {columnIndex}.");
      // Stores the name per reader and index; OnReadExecuted uses it only when the query selects
      // all columns with a splat.
      _readerContextRepository.TrackReaderColumn(dataReader, columnName, columnIndex);
    }
      
    public StoredXssResult OnReadExecuted(object dataReader, int columnIndex)
    {
      if (_readerContextRepository.TryGetReaderContext(dataReader, out CommandExecutionContext? context))
      {
        // The splat path is taken only when the analysis yielded exactly one accessed value; with
        // two accessed values, such as a splat plus a named column, the lookup falls through to
        // matching by index.
        AccessedValue? toCheck = context.AnalysisOutcome.Count == 1 ? context.AnalysisOutcome.First() : null;
        if (toCheck is not null && toCheck.IsSplat)
        {
          if (_readerContextRepository.TryGetReaderColumnByIndex(dataReader, columnIndex, out var assumedColumnName))
          {
            Logger.Trace(() => $"Splat usage detected, augmenting analysis with intercepted column {columnIndex}, named '{Log.Mask(assumedColumnName)}'.");
            // Only the intercepted name is looked up; schema and table come from the splat entry,
            // so every index of a "SELECT *" resolves against that one table.
            if (_taintRegistry.GetTaintedColumn(context.TriggeringDatabaseKey, assumedColumnName, toCheck.Schema, toCheck.Table) is not IsTaintedColumnResult matchingColumn)
            {
              return StoredXssResult.NoTaint;
            }

            matchingColumn.Deconstruct(out string sourceSqlText, out string sourceRequestUrl, out DateTimeOffset dateTimeOffset);

            return CreateTaintResult(columnIndex, toCheck.Schema, toCheck.Table, assumedColumnName, dateTimeOffset, context, sourceSqlText, sourceRequestUrl);
          }
          else
          {
            Logger.Trace(() => $"Splat usage detected, but no column name was intercepted for column {columnIndex}."
                + " Tainted columns are unavailable.");
            return StoredXssResult.NoTaint;
          }
        }
        else if (context.AnalysisOutcome.FirstOrDefault(x => x.ColumnIndex == columnIndex && !x.IsSplat) is AccessedValue matchedColumn)
        {
          Logger.Trace(() => $"Checking column '{Log.Mask(matchedColumn)}' for taints.");

          if (_taintRegistry.GetTaintedColumn(context.TriggeringDatabaseKey, matchedColumn.Column, matchedColumn.Schema, matchedColumn.Table) is not IsTaintedColumnResult isTainted)
          {
            return StoredXssResult.NoTaint;
          }

          isTainted.Deconstruct(out string sqlText, out string requestUrl, out DateTimeOffset dateTimeOffset);
          return CreateTaintResult(columnIndex, matchedColumn.Schema, matchedColumn.Table, matchedColumn.Column, dateTimeOffset, context, sqlText, requestUrl);
        }
        else
        {
          Logger.Trace(() => $"Column index {columnIndex} does not exist in our input analysis, " +
              "sql analysis may be incomplete (or column references no table sources).");
        }
      }
      else
      {
        Logger.Debug(() => "No known DataReader during reader read.");
      }

      return StoredXssResult.NoTaint;
    }

    /// <summary>
    /// Pairs the reading command from the reader context with the writing command and request URL
    /// stored when the column was tainted.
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
      string tableFullName = GetFullTableName(matchedColumnSchema, matchedColumnTable);

      Logger.Trace(() => $"Column index {columnIndex} with name '{Log.Mask(tableFullName)}.{Log.Mask(matchedColumnColumn)}' " +
            $"was tainted at '{dateTimeOffset:O}' " +
            $"(Database Key: '{context.TriggeringDatabaseKey}').");

      return new TaintedStoredXssResult(
          context.TriggeringCommandText,
          sourceSqlText,
          dateTimeOffset,
          sourceRequestUrl,
          tableFullName,
          matchedColumnColumn);
    }

    /// <summary>
    /// Joins schema and table with a dot, e.g. schema "dbo" and table "Users" give "dbo.Users"; a
    /// null schema gives just "Users".
    /// </summary>
    private static string GetFullTableName(string schema, string table)
    {
      var schemaAndTableBuilder = new StringBuilder();
      if (schema is not null)
      {
        schemaAndTableBuilder.Append(schema).Append(".");
      }

      schemaAndTableBuilder.Append(table);
      return schemaAndTableBuilder.ToString();
    }
  }

  public record StoredXssResult
  {
    /// <summary>
    /// One shared instance serves every untainted read; as a record it also compares equal by value
    /// to any new StoredXssResult.
    /// </summary>
    public static StoredXssResult NoTaint { get; } = new();
  }

  /// <summary>
  /// Base type returned by the analyzer's Walk; success is recognised by testing for the successful
  /// subtype.
  /// </summary>
  public record StoredXssSqlAnalysisOutcome;

  public record FailedStoredXssSqlAnalysisOutcome(
      FailedStoredXssSqlAnalysisReason Reason) : StoredXssSqlAnalysisOutcome;
