/*
 * Runs semantic SQL injection analysis on a string. It parses the string with the dialect
 * registered for its database type, walks the tree with that dialect's listeners, and passes each
 * collected construct through every tagger to produce findings. Dialects are keyed once at
 * construction, and the walker and taggers are reused across calls. Listeners are created fresh on
 * each call. Outcomes separate success (possibly with no findings), an unexpected error while
 * walking, and no usable dialect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Tree;
using DalteNo.Logs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Taggers;
using LanlaTra.Product.Shared.Antlr;
using NLog;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic
{
    public class SemanticSqlAnalyzer : ISemanticSqlAnalyzer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SemanticSqlAnalyzer");
        
        private readonly IParseTreeWalkerMultiplexer _walker;
        private readonly IList<ISqlTagger> _taggers;
        /// <summary>
        /// Holds one dialect per DatabaseType; when a lookup misses, Walk reports DialectUnknown.
        /// </summary>
        private readonly IDictionary<DatabaseType, ISqlSemanticDialect> _dialects;

        public SemanticSqlAnalyzer(IList<ISqlSemanticDialect> dialects, IParseTreeWalkerMultiplexer walker, IList<ISqlTagger> taggers)
        {
            _walker = walker;
            _taggers = taggers;
            // ToDictionary throws ArgumentException if two dialects report the same DatabaseType,
            // so the list must hold at most one dialect per type.
            _dialects = dialects.ToDictionary(x => x.DatabaseType, x => x);
            
            Logger.Trace(() => $"Configured {_dialects.Count} dialects for SQL semantic analysis.");
        }
        
        public SemanticSqlAnalysisOutcome Walk(string input, DatabaseType type)
        {
            // Empty input counts as a success with zero findings, not as an error or an unknown
            // dialect.
            if (input == null || string.IsNullOrEmpty(input))
            {
                // No input means a semantic analysis won't be able to help us.
                return SemanticSqlAnalysisOutcome.Success(Enumerable.Empty<SemanticSqlFinding>());
            }

            if (_dialects.TryGetValue(type, out var dialect))
            {
                // Using the selected database dialect, create the listeners to employ for detection.
                Logger.Trace(() => $"Selected dialect {dialect.GetType().Name} to process input of type {type}. "
                                   + $"The input length is {input.Length}.");

                try
                {
                    var tree = dialect.CreateParseTree(input);
                    
                    // List of listeners needs to be materialized or each walker attempt will produce a different
                    // result since the listeners cache individual constructs.
                    var listeners = dialect.CreateListeners().ToList();
                    
                    // Run the listeners over the tree to collect semantic constructs.
                    _walker.Walk(listeners, tree.ParseTree);

                    // Pass the collected constructs through finding resolution.
                    var constructs = listeners.SelectMany(x => x.ResolveConstructs());
                    return SemanticSqlAnalysisOutcome.Success(ResolveFindings(constructs));
                }
                catch (InvalidExpressionException e)
                {
                    // After this is logged, control leaves the catch and reaches the
                    // DialectUnknown return below, so unparsable input is reported the same way as
                    // an unsupported database type.
                    Logger.Debug(e, $"An syntax error occurred while walking using dialect {dialect.GetType().FullName}.");
                }
                catch (Exception e)
                {
                    Logger.Warn(e, $"An exception occurred while walking using dialect {dialect.GetType().FullName}.");
                    // Any other exception ends the call with ErrorWhileWalking instead of
                    // propagating.
                    return SemanticSqlAnalysisOutcome.ErrorWhileWalking();
                }
            }

            Logger.Trace(() => $"No known dialects could be selected for database type {type}. "
                               + "No semantic analysis was executed.");
            return SemanticSqlAnalysisOutcome.DialectUnknown();
        }

        /// <summary>
        /// Lazily yields all findings for the first construct from every tagger, in list order,
        /// before moving to the next construct. Neither ResolveConstructs nor any tagger runs until
        /// the result is enumerated, and a construct for which every tagger returns nothing adds no
        /// findings.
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
