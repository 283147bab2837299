/*
 * Adapts the T-SQL grammar to the stored XSS analysis by parsing SQL text into a tree and handing
 * out fresh listeners to walk over it and extract constructs. Parsing runs from a case-insensitive
 * input stream through the lexer and token stream to the parser, which reads the whole text as one
 * T-SQL file. CanParseType decides which database command types this dialect handles.
 */
using System;
using System.Collections.Generic;
using Antlr4.Runtime;
using Telrario.Antlr.Grammars.TSql;
using DalteNo.Logs;
using LanlaTra.Antlr;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public class TSqlDialect : IStoredXssSqlDialect
    {
        private readonly IReadOnlyCollection<Func<IStoredXssSqlListener>> _factories;

        public TSqlDialect(
            Func<SelectStatementListener> selectStatementListenerFactory,
            Func<SingleInsertStatementListener> singleInsertStatementListenerFactory,
            Func<UpdateStatementListener> updateStatementListenerFactory,
            Func<MergeStatementListener> mergeStatementListenerFactory)
        {
            // The order of the factories fixes the order in which listeners are produced.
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
            var inputStream = new CaseInsensitiveAntlrInputStream(sql);
            var tsqlLexer = new TSqlLexer(inputStream);
            tsqlLexer.ApplyTelrarioLoggingConventions();
            var commonTokenStream = new CommonTokenStream(tsqlLexer);
            var tsqlParser = new TSqlParser(commonTokenStream);
            tsqlParser.ApplyTelrarioLoggingConventions();

            try
            {
                var context = tsqlParser.tsql_file();
                // The parser's debug text is returned along with the tree.
                var text = tsqlParser.GetDebugText();
                return new ParseTreeWithContext(context, text);
            }
            finally
            {
                // Runs in finally, so the trace is written even when parsing throws.
                Logger.Trace(() => $"Parser lexed '{tsqlParser.GetDebugText()}'.");
            }
        }

        public IEnumerable<IStoredXssSqlListener> CreateListeners()
        {
            foreach (var factory in _factories)
            {
                // Each call builds new listeners, which carry per-walk state; the sequence is
                // lazy, so factories run only as it is enumerated.
                yield return factory();
            }
        }

        public bool CanParseType(Type dbCommandType)
        {
            // Only the type's simple name is compared, so a type named SqlCommand or EntityCommand
            // in any namespace matches, and every other name returns false.
            switch (dbCommandType.Name)
            {
                // SqlCommand: https://docs.microsoft.com/en-us/dotnet/api/system.data.sqlclient.sqlcommand?view=netframework-4.8
                // EntityCommand: https://docs.microsoft.com/en-us/dotnet/api/system.data.entity.core.entitycommand?view=entity-framework-6.2.0
                case "SqlCommand":
                case "EntityCommand":
                    return true;
            }

            return false;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TSqlDialect));
    }
}
