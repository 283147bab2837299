/*
 * Parses SQL text with the ANTLR T-SQL grammar through a case-insensitive input stream. It also
 * supplies the listeners that are walked over the resulting tree. Listeners are built through four
 * injected factories, so each CreateListeners enumeration yields new instances rather than reused
 * ones. CanParseType limits the dialect to command types matched by class name.
 */
using System;
using System.Collections.Generic;
using NLog;
using System.Linq;
using Telrario.Antlr.Grammars.TSql;
using Antlr4.Runtime;
using DalteNo.Logs;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public class TSqlDialect : IStoredXssSqlDialect
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("TSqlDialect");
        private readonly IReadOnlyCollection<Func<IStoredXssSqlListener>> _factories;

        public TSqlDialect(
            Func<SelectStatementListener> selectStatementListenerFactory,
            Func<SingleInsertStatementListener> singleInsertStatementListenerFactory,
            Func<UpdateStatementListener> updateStatementListenerFactory,
            Func<MergeStatementListener> mergeStatementListenerFactory)
        {
            // The listeners are created in this order: select, single insert, update, merge.
            _factories = new List<Func<IStoredXssSqlListener>>
            {
                selectStatementListenerFactory,
                singleInsertStatementListenerFactory,
                updateStatementListenerFactory,
                mergeStatementListenerFactory
            };
        }
        
        public ParseTreeWithContext CreateParseTree(string sql)
        {
            var stream = new CaseInsensitiveAntlrInputStream(sql);
            var lexer = new TSqlLexer(stream);
            lexer.ApplyTelrarioLoggingConventions();

            var tokenStream = new CommonTokenStream(lexer);

            var parser = new TSqlParser(tokenStream);
            parser.ApplyTelrarioLoggingConventions();

            try
            {
                // Parses the whole input as a T-SQL file and captures the parser's debug text
                // alongside the tree.
                var tree = parser.tsql_file();
                var debugText = parser.GetDebugText();

                return new ParseTreeWithContext(tree, debugText);
            }
            finally
            {
                // Runs in finally, so the trace is written even when parsing throws. The lambda
                // defers building the message until trace logging needs it.
                Logger.Trace(() => $"Parser lexed '{parser.GetDebugText()}'.");
            }
        }

        public IEnumerable<IStoredXssSqlListener> CreateListeners()
        {
            // Lazy: every enumeration of the result calls each factory again and produces new
            // listeners.
            return _factories.Select(f => f());
        }

        public bool CanParseType(Type dbCommandType)
        {
            var isCompatible = false;

            // Matches on the simple type name only, so any type called SqlCommand or EntityCommand
            // qualifies whatever its namespace. A null type throws here.
            switch (dbCommandType.Name)
            {
                case "SqlCommand":
                case "EntityCommand":
                    isCompatible = true;

                    break;
            }

            return isCompatible;
        }
    }
}
