/*
 * Parses a SQL string with the dialect matched to a type, walks the parse tree with that dialect's
 * listeners, and turns the constructs they resolve into stored values from writes and accessed
 * column references from reads. Empty input gives an empty successful outcome. An unknown dialect,
 * or any exception during parsing or resolution, gives a failed outcome with a reason. A null
 * reference during the walk is only traced, so constructs gathered before it are still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Extensions;
using DalteNo.Logs;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects;
using LanlaTra.Product.Shared.Antlr;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public partial class StoredXssSqlAnalyzer : IStoredXssSqlAnalyzer
    {
        private readonly IReadOnlyList<IStoredXssSqlDialect> _dialects;
        private readonly IParseTreeWalkerMultiplexer _walker;
        private static readonly ILogger Logger = NLogManager.CreateLogger("StoredXssSqlAnalyzer");

        public StoredXssSqlAnalyzer(IReadOnlyList<IStoredXssSqlDialect> dialects, IParseTreeWalkerMultiplexer walker)
        {
            _dialects = dialects;
            _walker = walker;

            Logger.Trace(() => $"Configured {_dialects.Count} dialects for Store XSS SQL analysis.");
        }

        public StoredXssSqlAnalysisOutcome Walk(string input, Type type)
        {
            // Null or empty input succeeds with no values and a null context, before any dialect
            // is looked up.
            if (string.IsNullOrEmpty(input))
            {
                return new SuccessfulStoredXssSqlAnalysisOutcome(Array.Empty<StoredValue>(), Array.Empty<AccessedValue>(), null);
            }

            // When no dialect matches the type, the result is DialectUnknown and nothing is
            // parsed.
            if (!TryGetDialect(type, out var dialect))
            {
                return new FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason.DialectUnknown);
            }

            try
            {

                var parseTree = dialect.CreateParseTree(input);
                // ToList makes the walk fill the same listener instances that ResolveConstructs is
                // called on below.
                List<IStoredXssSqlListener> listeners = dialect.CreateListeners().ToList();

                try
                {
                    _walker.Walk(listeners, parseTree.ParseTree);
                }
                catch (NullReferenceException e)
                {
                    // Malformed input may cause this. Anything the listeners collected before the
                    // error is still resolved into results.
                    Logger.Trace(e, "An error occured while walking the syntax tree. The input may be malformed.");
                }

                // Hash sets keep each equal value once, even if several constructs or listeners
                // report it.
                var storedResults = new HashSet<StoredValue>();
                var accessedResults = new HashSet<AccessedValue>();

                foreach (var construct in listeners.SelectMany(x => x.ResolveConstructs()))
                {
                    if (construct is WriteStatementConstruct write)
                    {
                        // Each row value is paired with the column whose ColumnIndex equals its
                        // index. For example, a value at index 2 goes to the column with
                        // ColumnIndex 2, and a value with no such column is dropped.
                        foreach (var (sql, _, index) in write.Values)
                        {
                            // Find the matching column for this row value
                            var column = write.Columns.FirstOrDefault(x => x.ColumnIndex == index);

                            if (column is not null)
                            {
                                var value = new StoredValue(column.ColumnName, column.TableName, column.TableSchema, sql);
                            
                                storedResults.Add(value);
                            }
                        }
                    }
                    else if (construct is ReadStatementConstruct read)
                    {
                        foreach (var reference in read.ColumnReferences)
                        {
                            var value = new AccessedValue(reference.TableColumn, reference.TableName, reference.TableSchema, reference.ColumnIndex, reference.IsSplat);
                        
                            accessedResults.Add(value);
                        }
                    }
                    else
                    {
                        // Any other construct type throws here, and the outer catch turns that
                        // into ErrorWhileWalking.
                        throw new NotImplementedException($"Unknown construct detected '{construct?.GetType().FullName}'.");
                    }
                }

                // Return a successful outcome with the analysis results
                return new SuccessfulStoredXssSqlAnalysisOutcome(storedResults, accessedResults, parseTree.Context);
            }
            catch (Exception e)
            {
                // Failures from parsing, listener creation or resolution are logged as warnings
                // and reported only as ErrorWhileWalking.
                Logger.Warn(e, $"An exception occurred while walking using dialect '{dialect.GetType().FullName}'.");

                return new FailedStoredXssSqlAnalysisOutcome(FailedStoredXssSqlAnalysisReason.ErrorWhileWalking);
            }
        }
    }
}
