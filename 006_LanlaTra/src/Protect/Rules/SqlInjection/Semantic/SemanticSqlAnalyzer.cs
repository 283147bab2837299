/*
 * Runs semantic SQL analysis on one query. The dialect registered for the database type parses the
 * text into a tree, and that dialect's listeners are walked over the tree in one multiplexed pass.
 * The constructs they resolve are then passed to every tagger, and the taggers' findings are
 * wrapped in an outcome. Empty input gives a success with no findings, a type with no registered
 * dialect gives DialectUnknown, and an exception while parsing or walking gives ErrorWhileWalking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Tree;
using DalteNo.Logs;
using DalteNo.Telemetry;
using LanlaTra.Antlr;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic
{
    public class SemanticSqlAnalyzer : ISqlSemanticAnalyzer
    {
        private static readonly ITelemetryClient Telemetry = TelemetryManager.CreateFor(nameof(SemanticSqlAnalyzer));
        private readonly IParseTreeWalkerMultiplexer _walker;
        private readonly IList<ISqlTagger> _taggers;
        private readonly IDictionary<DatabaseType, ISqlSemanticDialect> _dialects;

        public SemanticSqlAnalyzer(IList<ISqlSemanticDialect> dialects, IParseTreeWalkerMultiplexer walker, IList<ISqlTagger> taggers)
        {
            _walker = walker;
            _taggers = taggers;
            // ToDictionary throws ArgumentException if two dialects report the same DatabaseType,
            // so each type can be registered only once.
            _dialects = dialects.ToDictionary(x => x.DatabaseType, x => x);
            Logging.LogVerbose(() => $"Configured {_dialects.Count} dialects for SQL semantic analysis.");
        }

        public SemanticSqlAnalysisOutcome Walk(string input, DatabaseType type)
        {
            // Empty input is reported as success before any dialect lookup, so even an unknown
            // database type gets Success here rather than DialectUnknown.
            if (string.IsNullOrEmpty(input))
            {
                return SemanticSqlAnalysisOutcome.Success(Enumerable.Empty<SemanticSqlFinding>());
            }

            if (_dialects.TryGetValue(type, out var dialect))
            {
                Logging.LogVerbose(() => $"Selected dialect {dialect.GetType().Name} to process input of type {type}. " +
                                         $"The input length is {input.Length}.");

                // The deadline is disposed on every exit from this block, including the catch
                // path, and its callback formats the elapsed milliseconds.
                using (Telemetry.CreateDeadline(1000, ms => $"Walking input took {ms}ms, which is longer than the allowed 1000ms."))
                {
                    try
                    {
                        var tree = dialect.CreateParseTree(input);

                        // ToList fixes one set of listener instances, so the constructs read below
                        // come from the same objects that the walk filled.
                        var listeners = dialect.CreateListeners().ToList();
                        _walker.Walk(listeners.Cast<IParseTreeListener>(), tree);
                        // SelectMany and ResolveFindings are both lazy, so tagging only runs when
                        // the findings are enumerated; an exception thrown then is caught here
                        // only if Success enumerates inside this try.
                        var constructs = listeners.SelectMany(x => x.ResolveConstructs());

                        return SemanticSqlAnalysisOutcome.Success(ResolveFindings(constructs));
                    }
                    catch (Exception e)
                    {
                        // Any exception, from parsing, walking or construct resolution, is logged
                        // with its dialect and turned into an error outcome instead of propagating
                        // to the caller.
                        Logging.LogWarning(() => $"An exception occured while walking using dialect {dialect.GetType().FullName}. {e}.");
                        return SemanticSqlAnalysisOutcome.ErrorWhileWalking();
                    }
                }
            }
            Logging.LogVerbose(() => $"No known dialects could be selected for database type {type}. " +
                                     "No semantic analysis was executed.");

            return SemanticSqlAnalysisOutcome.DialectUnknown();
        }

        /// <summary>
        /// Yields findings construct by construct, and for each construct asks every tagger in list
        /// order; for example, 2 constructs and 3 taggers make 6 Tag calls, with the first
        /// construct's findings coming first.
        /// </summary>
        private IEnumerable<SemanticSqlFinding> ResolveFindings(IEnumerable<ISqlConstruct> constructs)
        {
            foreach (var construct in constructs)
            {
                foreach (var tagger in _taggers)
                {
                    foreach (var finding in tagger.Tag(construct))
                    {
                        yield return finding;
                    }
                }
            }
        }
    }
}
