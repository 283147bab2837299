/*
 * Turns a SQL string into the column values it writes and reads, for stored XSS tracking. It picks
 * the first configured dialect that accepts the originating type and parses the input with it. It
 * then walks the tree with that dialect's listeners through the multiplexer and converts each
 * resolved construct. Write statements become StoredValues and read statements become
 * AccessedValues. Empty input gives an empty success, while an unmatched type or any exception
 * gives a failed outcome with a reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Antlr4.Runtime.Tree;
using DalteNo.Logs;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects;
using LanlaTra.Product.Shared.Antlr;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public class StoredXssSqlAnalyzer : IStoredXssSqlAnalyzer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("StoredXssSqlAnalyzer");
        private readonly IReadOnlyList<IStoredXssSqlDialect> _dialects;
        private readonly IParseTreeWalkerMultiplexer _walker;

        /// <summary>
        /// Initializes a new <see cref="StoredXssSqlAnalyzer"/>.
        /// </summary>
        /// <param name="dialects">The <see cref="IStoredXssSqlDialect"/>s to use when analyzing SQL inputs.</param>
        /// <param name="walker">The instance of <see cref="IParseTreeWalkerMultiplexer"/> to use when progagating the instances of <see cref="IStoredXssSqlListener"/> in <see cref="IStoredXssSqlDialect"/>s across parsed trees.</param>
        public StoredXssSqlAnalyzer(IReadOnlyList<IStoredXssSqlDialect> dialects, IParseTreeWalkerMultiplexer walker)
        {
            _dialects = dialects;
            _walker = walker;
            Logger.Trace(() => $"Configured {_dialects.Count} dialects for Store XSS SQL analysis.");
        }

        /// <summary>
        /// Walks the <paramref name="input"/> SQL string, applying the correct <see cref="IStoredXssSqlDialect"/> for the <paramref name="type"/>.
        /// </summary>
        /// <param name="input">SQL string input.</param>
        /// <param name="type">Type which originated the SQL <paramref name="input"/>.</param>
        /// <returns>An outcome holding the <see cref="StoredValue"/>s and <see cref="AccessedValue"/>s which represent written and read values.</returns>
        public StoredXssSqlAnalysisOutcome Walk(string input, Type type)
        {
            // Null or empty input is never parsed; it succeeds with no values and a default
            // context.
            if (string.IsNullOrEmpty(input))
            {
                return new SuccessfulStoredXssSqlAnalysisOutcome(Array.Empty<StoredValue>(), Array.Empty<AccessedValue>(), default);
            }
            if (!TryGetDialect(type, out var dialect))
            {
                return new FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason.DialectUnknown);
            }

            try
            {
                var parseTree = dialect.CreateParseTree(input);
                // Materializing the listeners once means the instances that walk the tree are the
                // same ones later asked to resolve constructs.
                var listeners = dialect.CreateListeners().ToList();

                // A NullReferenceException during the walk is only traced, so constructs the
                // listeners gathered before it are still resolved; other exceptions reach the
                // outer catch.
                try
                {
                    _walker.Walk(listeners, parseTree.ParseTree);
                }
                catch (NullReferenceException n)
                {
                    Logger.Trace(n, "An error occured while walking the syntax tree. The input may be malformed.");
                }

                // Sets collapse values that compare equal, so a column written or read twice is
                // reported once.
                var storedValues = new HashSet<StoredValue>();
                var read = new HashSet<AccessedValue>();

                foreach (var construct in listeners.SelectMany(x => x.ResolveConstructs()))
                {
                    switch (construct)
                    {
                        case WriteStatementConstruct writeStatement:
                            // Each value carries a column index that is matched against the
                            // columns' ColumnIndex; for example, a value with index 1 pairs with
                            // the column whose ColumnIndex is 1. Values with no matching column
                            // are skipped.
                            foreach (var (queryText, _, lookingForColumnIndex) in writeStatement.Values)
                            {
                                var singleWriteColumn = writeStatement.Columns.FirstOrDefault(x => x.ColumnIndex == lookingForColumnIndex);
                                if (singleWriteColumn is not null)
                                {
                                    var storedValue = new StoredValue(singleWriteColumn.ColumnName, singleWriteColumn.TableName, singleWriteColumn.TableSchema, queryText);
                                    storedValues.Add(storedValue);
                                }
                            }

                            break;
                        case ReadStatementConstruct readStatement:
                            foreach (var singleReadColumn in readStatement.ColumnReferences)
                            {
                                var accessed = new AccessedValue(singleReadColumn.TableColumn, singleReadColumn.TableName, singleReadColumn.TableSchema, singleReadColumn.ColumnIndex, singleReadColumn.IsSplat);
                                read.Add(accessed);
                            }

                            break;
                        default:
                            // This exception is caught below, so one unrecognized construct turns
                            // the whole analysis into an ErrorWhileWalking failure.
                            throw new NotImplementedException($"Unknown construct detected '{construct?.GetType().FullName}'.");
                    }
                }

                return new SuccessfulStoredXssSqlAnalysisOutcome(storedValues, read, parseTree.Context);
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"An exception occurred while walking using dialect '{dialect.GetType().FullName}'.");
                return new FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason.ErrorWhileWalking);
            }
        }

        /// <summary>
        /// Returns the first dialect, in list order, whose CanParseType accepts the type, so list
        /// order decides priority when several dialects match.
        /// </summary>
        private bool TryGetDialect(Type type, [NotNullWhen(true)] out IStoredXssSqlDialect? dialect)
        {
            foreach (var dialectCandidate in _dialects)
            {
                if (dialectCandidate.CanParseType(type))
                {
                    dialect = dialectCandidate;
                    return true;
                }
            }

            dialect = default;
            return false;
        }
    }
}
