using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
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
    /// <summary>
    /// Takes an arbitrary string and checks if it contains a SQL injections.
    /// </summary>
    public class SemanticSqlAnalyzer : ISqlSemanticAnalyzer
    {
        private static readonly ITelemetryClient _telemetryClient = TelemetryManager.CreateFor(nameof(SemanticSqlAnalyzer));

        private readonly IParseTreeWalkerMultiplexer _walker;
        private readonly IList<ISqlTagger> _taggers;
        private readonly IDictionary<DatabaseType, ISqlSemanticDialect> _dialects;

        public SemanticSqlAnalyzer(IList<ISqlSemanticDialect> dialects,
            IParseTreeWalkerMultiplexer walker,
            IList<ISqlTagger> taggers)
        {
            _walker = walker;
            _taggers = taggers;
            // ToDictionary throws on two dialects with the same DatabaseType, so each database
            // type may be registered only once.
            _dialects = dialects.ToDictionary(d => d.DatabaseType, d => d);

            Logging.LogVerbose(this.GetInitializationLogMessage);
        }

        /// <summary>
        /// Walks <param name="input"/> using a parser for the language of the specified database <param name="type"/>.
        /// </summary>
        public SemanticSqlAnalysisOutcome Walk(string input, DatabaseType type)
        {
            // Null and empty input need no parsing and count as a success with no findings, even
            // for a database type with no dialect.
            if (string.IsNullOrEmpty(input))
            {
                return SemanticSqlAnalysisOutcome.Success(Enumerable.Empty<SemanticSqlFinding>());
            }

            if (!_dialects.TryGetValue(type, out var dialect))
            {
                // We must not fail loudly, that might crash the application being protected.
                // Instead, we log a message so that we can quickly detect and fix this situation.
                Logging.LogVerbose(() => $"No known dialects could be selected for database type {type}. " +
                                         "No semantic analysis was executed.");

                return SemanticSqlAnalysisOutcome.DialectUnknown();
            }

            Logging.LogVerbose(() => $"Selected dialect {dialect.GetType().Name} to process input of type {type}. " +
                                     $"The input length is {input.Length}.");

            try
            {
                // The deadline only reports a walk that runs past 1000ms. It does not stop the
                // parse or the walk.
                using (_telemetryClient.CreateDeadline(1000, elapsed => $"Walking input took {elapsed}ms, which is longer than the allowed 1000ms.") )
                {
                    var parseTree = dialect.CreateParseTree(input);
                    // Materialized so that the listener instances that receive the walk are the
                    // same ones asked to resolve constructs afterwards.
                    var listeners = dialect.CreateListeners().ToList();

                    // Every dialect listener must also be an IParseTreeListener, or the cast
                    // throws and the catch below returns an error outcome.
                    _walker.Walk(listeners.Cast<IParseTreeListener>(), parseTree);

                    var constructs = listeners.SelectMany(listener => listener.ResolveConstructs());

                    // ConstructsToFindings is lazy. Success copies it into a list here, so tagging
                    // runs inside the try and the deadline, and a failing tagger is logged instead
                    // of thrown at the caller.
                    return SemanticSqlAnalysisOutcome.Success(ConstructsToFindings(constructs));
                }
            }
            catch (System.Exception exception)
            {
                // We must not fail loudly, that might crash the application being protected.
                // Instead, we log the warning so that we can quickly detect and fix this situation.
                Logging.LogWarning(() => $"An exception occured while walking using dialect {dialect.GetType().FullName}. {exception}.");

                return SemanticSqlAnalysisOutcome.ErrorWhileWalking();
            }
        }

        /// <summary>
        /// Findings come out grouped by construct, and within each construct in tagger order. One
        /// construct may give zero or several findings.
        /// </summary>
        private IEnumerable<SemanticSqlFinding> ConstructsToFindings(IEnumerable<ISqlConstruct> constructs)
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

        private string GetInitializationLogMessage()
        {
            return $"Configured {_dialects.Count} dialects for SQL semantic analysis.";
        }
    }
}
