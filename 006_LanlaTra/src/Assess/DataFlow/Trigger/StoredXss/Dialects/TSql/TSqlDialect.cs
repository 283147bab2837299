/*
 * Supplies the T-SQL support for stored-XSS analysis. It parses SQL text into an ANTLR tree, hands
 * out fresh listeners for select, insert, update and merge statements to walk that tree, and
 * decides by type name which database command types it accepts.
 */
using System;
using System.Collections.Generic;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Antlr;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public class TSqlDialect : IStoredXssSqlDialect
    {
        /// <summary>
        /// Factories rather than listener instances, because each listener accumulates state.
        /// </summary>
        private readonly IReadOnlyCollection<Func<IStoredXssSqlListener>> _factories;

        public TSqlDialect(
            Func<SelectStatementListener> selectStatementListenerFactory,
            Func<SingleInsertStatementListener> singleInsertStatementListenerFactory,
            Func<UpdateStatementListener> updateStatementListenerFactory,
            Func<MergeStatementListener> mergeStatementListenerFactory)
        {
            _factories = new List<Func<IStoredXssSqlListener>>()
            {
                selectStatementListenerFactory,
                singleInsertStatementListenerFactory,
                updateStatementListenerFactory,
                mergeStatementListenerFactory
            };
        }

        /// <summary>
        /// The input stream is case-insensitive, so keywords match in any casing; the whole text is
        /// parsed from the tsql_file rule.
        /// </summary>
        public IParseTree CreateParseTree(string sql)
        {
            CaseInsensitiveAntlrInputStream input = new(sql);
            TSqlLexer lexer = new(input);
            lexer.ApplyTelrarioLoggingConventions();
            CommonTokenStream tokenStream = new(lexer);
            TSqlParser parser = new(tokenStream);
            parser.ApplyTelrarioLoggingConventions();
            TSqlParser.Tsql_fileContext tree = parser.tsql_file();
            return tree;
        }

        /// <summary>
        /// Calls every factory on each enumeration, so each walk gets new, empty listeners.
        /// </summary>
        public IEnumerable<IStoredXssSqlListener> CreateListeners()
        {
            foreach (var factory in _factories)
            {
                yield return factory();
            }
        }

        /// <summary>
        /// Matches on the type's simple name only, so any type named SqlCommand or EntityCommand is
        /// accepted whatever its namespace.
        /// </summary>
        public bool CanParseType(Type dbCommandType)
        {
            return dbCommandType.Name switch
            {
                "SqlCommand" => true,
                "EntityCommand" => true,
                _ => false
            };
        }
    }
}
