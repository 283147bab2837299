/*
 * Picks the first configured SQL dialect whose CanParseType accepts the given type, parses the
 * input with it, and walks the tree with that dialect's listeners through the multiplexer. The
 * constructs the listeners resolve are then turned into stored values for write statements and
 * accessed column references for read statements. Empty or null input returns an empty success
 * without parsing, and a missing dialect returns DialectUnknown. Any exception while parsing,
 * walking or converting is logged and becomes ErrorWhileWalking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Tree;
using LanlaTra.Antlr;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    public class StoredXssSqlAnalyzer : IStoredXssSqlAnalyzer
    {
        private readonly IReadOnlyList<IStoredXssSqlDialect> _dialects;
        private readonly IParseTreeWalkerMultiplexer _walker;

        public StoredXssSqlAnalyzer(
            IReadOnlyList<IStoredXssSqlDialect> dialects,
            IParseTreeWalkerMultiplexer walker)
        {
            _dialects = dialects;
            _walker = walker;

            Logger.Trace(() => $"Configured {_dialects.Count} dialects for Store XSS SQL analysis.");
        }

        public StoredXssSqlAnalysisOutcome Walk(string input, Type type)
        {
            if (string.IsNullOrEmpty(input))
            {
                // No reason to parse the tree for empty/null inputs.
                return new SuccessfulStoredXssSqlAnalysisOutcome(Array.Empty<StoredValue>(), Array.Empty<AccessedValue>());
            }

            if (!TryGetDialect(type, out var dialect))
            {
                // No reason to parse the tree if there are no dialects for this method.
                return new FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason.DialectUnknown);
            }

            try
            {
                var parseTree = dialect.CreateParseTree(input);

                // Materialized so that the same listener instances fed by the walk below are the
                // ones later asked for constructs, instead of enumerating CreateListeners a second
                // time.
                var listeners = dialect.CreateListeners().ToList();

                _walker.Walk(listeners, parseTree.ParseTree);

                // Sets collapse duplicates (by the types' equality) that several listeners or
                // statements may report.
                var storedValues = new HashSet<StoredValue>();

                var readColumnReferences = new HashSet<AccessedValue>();

                // We can use a single walker to walk over both INSERT and SELECT constructs,
                // so that's why IStoredXssSqlConstruct exists.
                foreach (var construct in listeners.SelectMany(static x => x.ResolveConstructs()))
                {
                    switch (construct)
                    {
                        case WriteStatementConstruct writeStatementConstruct:
                        {
                            foreach (var (value, _, columnIndex) in writeStatementConstruct.Values)
                            {
                                // Each value is matched to its column by ColumnIndex, and the
                                // first match wins; a value with no matching column is dropped.
                                // For example, with columns at indexes 0 and 1 and values at 0 and
                                // 2, only the index-0 value is stored.
                                if (writeStatementConstruct.Columns.FirstOrDefault(x => x.ColumnIndex == columnIndex) is { } column)
                                {
                                    var storedValue = new StoredValue(column.ColumnName, column.TableName, column.TableSchema, value);
                                    storedValues.Add(storedValue);
                                }
                            }

                            break;
                        }

                        case ReadStatementConstruct readStatementConstruct:
                        {
                            foreach (var readColumnReference in readStatementConstruct.ColumnReferences)
                            {
                                var accessedValue = new AccessedValue(
                                    readColumnReference.TableColumn,
                                    readColumnReference.TableName,
                                    readColumnReference.TableSchema,
                                    readColumnReference.ColumnIndex,
                                    readColumnReference.IsSplat);
                                readColumnReferences.Add(accessedValue);
                            }

                            break;
                        }

                        default:
                        {
                            // This throw is caught below, so an unexpected construct type ends as
                            // ErrorWhileWalking rather than escaping the method.
                            throw new NotImplementedException($"Unknown construct detected '{construct?.GetType().FullName}'.");
                        }
                    }
                }

                // The parse tree's context travels with the result alongside the collected values.
                return new SuccessfulStoredXssSqlAnalysisOutcome(storedValues, readColumnReferences, parseTree.Context);
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"An exception occurred while walking using dialect '{dialect.GetType().FullName}'.");

                return new FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason.ErrorWhileWalking);
            }
        }

        /// <summary>
        /// Dialects are tried in list order and the first that accepts the type wins, so the order
        /// of the injected list decides overlaps.
        /// </summary>
        private bool TryGetDialect(Type type, out IStoredXssSqlDialect dialect)
        {
            foreach (var matchingDialect in _dialects)
            {
                if (matchingDialect.CanParseType(type))
                {
                    dialect = matchingDialect;
                    return true;
                }
            }

            // When no dialect matches, the out value is null and the caller must not use it.
            dialect = default;
            return false;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(StoredXssSqlAnalyzer));
    }
}
