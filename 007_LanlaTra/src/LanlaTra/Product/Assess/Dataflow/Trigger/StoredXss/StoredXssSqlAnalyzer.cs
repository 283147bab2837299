/*
 * Parses SQL text with the first configured dialect that accepts the given type, walks the parse
 * tree with that dialect's listeners through the shared walker, and then turns the constructs the
 * listeners resolve into sets of stored values (columns written) and accessed values (columns
 * read). Null or empty input yields an empty success. A type no dialect accepts yields a
 * DialectUnknown failure. Any exception raised while parsing or resolving yields an
 * ErrorWhileWalking failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using DalteNo.Logs;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Dialects;
using LanlaTra.Product.Shared.Antlr;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss;

/// <summary>
/// Analyzes SQL data flow columns to determine if the input being written to a row column
/// which was previously read from another table column.
///
/// This is used to determine if stored data (in the database) is being mishandled.
/// </summary>
public class StoredXssSqlAnalyzer : IStoredXssSqlAnalyzer
{
    private static readonly ILogger Logger = NLogManager.CreateLogger("StoredXssSqlAnalyzer");

    /// <summary>
    /// Order matters: the first dialect whose CanParseType accepts a type handles it.
    /// </summary>
    private readonly IReadOnlyList<IStoredXssSqlDialect> _dialects;
    private readonly IParseTreeWalkerMultiplexer _walker;

    /// <summary>
    /// Creates a new <see cref="StoredXssSqlAnalyzer"/>.
    /// </summary>
    /// <param name="dialects">The collection of <see cref="IStoredXssSqlDialect"/> implementations to use when walking.</param>
    public StoredXssSqlAnalyzer(IReadOnlyList<IStoredXssSqlDialect> dialects, IParseTreeWalkerMultiplexer walker)
    {
        _dialects = dialects;
        _walker = walker;
        Logger.Trace(() => $"Configured {_dialects.Count} dialects for Store XSS SQL analysis.");
    }

    public StoredXssSqlAnalysisOutcome Walk(string input, Type type)
    {
        if (string.IsNullOrEmpty(input))
        {
            // Returns before any dialect lookup, so empty input succeeds with no values and a null
            // context even when the type is unsupported.
            return new SuccessfulStoredXssSqlAnalysisOutcome(Array.Empty<StoredValue>(), Array.Empty<AccessedValue>(), null);
        }

        if (!TryGetDialect(type, out var dialect))
        {
            return new FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason.DialectUnknown);
        }

        try
        {
            var result = dialect.CreateParseTree(input);
            // Materialized once so the same listener instances that the walker fills are the ones
            // later asked for constructs.
            var listeners = dialect.CreateListeners().ToList();
            try
            {
                // A NullReferenceException here is only traced, so analysis continues with
                // whatever the listeners collected and can still report success on partial
                // results.
                _walker.Walk(listeners, result.ParseTree);
            }
            catch (NullReferenceException ex)
            {
                // noticed some cases where input is malformed and unexpected AST structure is made given grammar
                Logger.Trace(ex, "An error occured while walking the syntax tree. The input may be malformed.");
            }

            // Hash sets drop entries that compare equal, so repeated writes or reads of the same
            // value appear once.
            var storedValues = new HashSet<StoredValue>();
            var accessedValues = new HashSet<AccessedValue>();

            foreach (var construct in listeners.SelectMany(x => x.ResolveConstructs()))
            {
                switch (construct)
                {
                    case WriteStatementConstruct write:
                    {
                        // Each value is matched to its column by ColumnIndex. For example, a value
                        // at index 2 is paired with the column whose ColumnIndex is 2, and a value
                        // with no matching column is skipped.
                        foreach (var (value, _, columnIndex) in write.Values)
                        {
                            var column = write.Columns.FirstOrDefault(x => x.ColumnIndex == columnIndex);
                            if (column is not null)
                            {
                                var storedValue = new StoredValue(column.ColumnName, column.TableName, column.TableSchema, value);
                                storedValues.Add(storedValue);
                            }
                        }

                        break;
                    }

                    case ReadStatementConstruct read:
                    {
                        foreach (var column in read.ColumnReferences)
                        {
                            var accessedValue = new AccessedValue(column.TableColumn, column.TableName, column.TableSchema, column.ColumnIndex, column.IsSplat);
                            accessedValues.Add(accessedValue);
                        }

                        break;
                    }

                    default:
                    {
                        // The outer catch handles this, so one unrecognized construct fails the
                        // whole analysis as ErrorWhileWalking.
                        throw new NotImplementedException($"Unknown construct detected '{construct?.GetType().FullName}'.");
                    }
                }
            }

            var outcome = new SuccessfulStoredXssSqlAnalysisOutcome(storedValues, accessedValues, result.Context);
            return outcome;
        }
        catch (Exception ex)
        {
            // Parse errors, listener creation errors and resolution errors all end up here.
            Logger.Warn(ex, $"An exception occurred while walking using dialect '{dialect.GetType().FullName}'.");
            return new FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason.ErrorWhileWalking);
        }
    }

    /// <summary>
    /// Scans dialects in list order and returns the first match. It returns false with a null
    /// dialect when none accepts the type.
    /// </summary>
    private bool TryGetDialect(Type type, [NotNullWhen(true)] out IStoredXssSqlDialect? dialect)
    {
        foreach (var current in _dialects)
        {
            if (!current.CanParseType(type))
            {
                continue;
            }

            dialect = current;
            return true;
        }

        dialect = null;
        return false;
    }
}
