/*
 * Parses a SQL text with the first configured dialect that accepts the given type and walks the
 * parse tree with that dialect's listeners. It then turns the constructs the listeners resolve
 * into sets of written values and read columns. Write constructs become StoredValue entries
 * matched to their target column, and read constructs become AccessedValue entries. Errors in
 * parsing, walking or resolving give a failed outcome rather than an exception.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Antlr4.Runtime.Tree;
using DalteNo.Logs;
using LanlaTra.Antlr;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects;
using JetBrains.Annotations;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss;

[UsedImplicitly]
public class StoredXssSqlAnalyzer : IStoredXssSqlAnalyzer
{
    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(StoredXssSqlAnalyzer));
    private readonly IReadOnlyList<IStoredXssSqlDialect> _dialects;
    private readonly IParseTreeWalkerMultiplexer _walker;

    public StoredXssSqlAnalyzer(IReadOnlyList<IStoredXssSqlDialect> dialects, IParseTreeWalkerMultiplexer walker)
    {
        _dialects = dialects;
        _walker = walker;

        Logger.Trace(() => $"Configured {_dialects.Count} dialects for Store XSS SQL analysis.");
    }


    public StoredXssSqlAnalysisOutcome Walk(string input, Type type)
    {
        // Null or empty text counts as success with nothing stored or accessed, and no dialect is
        // looked up.
        if (input is null || string.IsNullOrEmpty(input))
        {
            return new SuccessfulStoredXssSqlAnalysisOutcome(Array.Empty<StoredValue>(), Array.Empty<AccessedValue>());
        }

        // Without a matching dialect the text cannot be parsed, so the outcome reports the dialect
        // as unknown.
        if (!TryGetDialect(type, out var dialect))
        {
            return new FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason.DialectUnknown);
        }

        IParseTree tree;
        List<IStoredXssSqlListener> listeners;
        try
        {
            tree = dialect.CreateParseTree(input);

            listeners = dialect.CreateListeners().ToList();
            // Constructs are resolved only after this walk has passed the whole tree through the
            // listeners.
            _walker.Walk(listeners, tree);

            // Hash sets drop duplicates by record value equality, so a column written twice with
            // the same value yields one entry.
            var storedValues = new HashSet<StoredValue>();
            var accessedValues = new HashSet<AccessedValue>();

            foreach (IStoredXssSqlConstruct construct in listeners.SelectMany(x => x.ResolveConstructs()))
            {
                switch (construct)
                {
                    case WriteStatementConstruct writeConstruct:
                        foreach (var (value, _, columnIndex) in writeConstruct.Values)
                        {
                            // Each value is paired with the column that has the same ColumnIndex.
                            // Values with no such column are skipped, and if several columns share
                            // the index, the first one is used.
                            WriteColumnReference? column = writeConstruct.Columns.FirstOrDefault(x => x.ColumnIndex == columnIndex);
                            if (column is null)
                            {
                                continue;
                            }

                            var storedValue = new StoredValue(column.ColumnName, column.TableName, column.TableSchema, value);
                            storedValues.Add(storedValue);
                        }

                        continue;
                    case ReadStatementConstruct readConstruct:
                        foreach (ReadColumnReference columnReference in readConstruct.ColumnReferences)
                        {
                            var accessedValue = new AccessedValue(columnReference.TableColumn, columnReference.TableName, columnReference.TableSchema, columnReference.ColumnIndex);
                            accessedValues.Add(accessedValue);
                        }

                        continue;
                    default:
                        // The catch below also handles this exception, so an unknown construct
                        // ends as ErrorWhileWalking.
                        throw new NotImplementedException("Unknown construct detected '" + construct?.GetType().FullName + "'.");
                }
            }

            return new SuccessfulStoredXssSqlAnalysisOutcome(storedValues, accessedValues);
        }
        catch (Exception exception)
        {
            // The exception is logged with the dialect's type name, and the caller gets a failed
            // outcome instead of the exception.
            Logger.Warn(exception, $"An exception occurred while walking using dialect '{dialect.GetType().FullName}'.");
            return new FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason.ErrorWhileWalking);
        }
    }

    /// <summary>
    /// Dialects are tried in list order, and the first one whose CanParseType accepts the type is
    /// used, so list order decides between overlapping dialects.
    /// </summary>
    private bool TryGetDialect(Type type, [NotNullWhen(true)] out IStoredXssSqlDialect? dialect)
    {
        foreach (IStoredXssSqlDialect storedXssSqlDialect in _dialects)
        {
            if (storedXssSqlDialect.CanParseType(type))
            {
                dialect = storedXssSqlDialect;
                return true;
            }
        }

        dialect = null;
        return false;
    }
}
