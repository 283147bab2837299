using System;
using System.Collections.Generic;
using Antlr4.Runtime;
using Telrario.Antlr.Grammars.TSql;
using DalteNo.Logs;
using LanlaTra.Product.Shared.Antlr;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects.TSql
{
    /// <summary>
    /// A TSQL <see cref="IStoredXssSqlDialect" /> implementation.
    /// </summary>
    public class TSqlDialect : IStoredXssSqlDialect
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(TSqlDialect));

        private readonly IReadOnlyCollection<Func<IStoredXssSqlListener>> _factories;

        /// <summary>
        /// Initializes a new instance of the <see cref="TSqlDialect" /> class.
        /// </summary>
        /// <param name="selectStatementListenerFactory">The select statement listener factory.</param>
        /// <param name="singleInsertStatementListenerFactory">The single insert statement listener factory.</param>
        /// <param name="updateStatementListenerFactory">The update statement listener factory.</param>
        /// <param name="mergeStatementListenerFactory">The merge statement listener factory.</param>
        public TSqlDialect(
            Func<SelectStatementListener> selectStatementListenerFactory,
            Func<SingleInsertStatementListener> singleInsertStatementListenerFactory,
            Func<UpdateStatementListener> updateStatementListenerFactory,
            Func<MergeStatementListener> mergeStatementListenerFactory)
        {
            // Order here sets the order in which listeners are created and run against each parse
            // tree.
            _factories = new List<Func<IStoredXssSqlListener>>
            {
                selectStatementListenerFactory,
                singleInsertStatementListenerFactory,
                updateStatementListenerFactory,
                mergeStatementListenerFactory,
            };
        }

        /// <inheritdoc />
        public ParseTreeWithContext CreateParseTree(string sql)
        {
            // The input stream is case-insensitive because T-SQL keywords are, so the lexer
            // matches keywords in any letter case.
            var lexer = new TSqlLexer(new CaseInsensitiveAntlrInputStream(sql));
            lexer.ApplyTelrarioLoggingConventions();
            var tokenStream = new CommonTokenStream(lexer);
            var parser = new TSqlParser(tokenStream);
            parser.ApplyTelrarioLoggingConventions();
            try
            {
                var fileTree = parser.tsql_file();
                // The debug text is captured before returning so the parse tree can be reported
                // with the text it was lexed from.
                var lexedTextMap = parser.GetDebugText();
                return new ParseTreeWithContext(fileTree, lexedTextMap);
            }
            finally
            {
                // Runs in finally so the lexed text is traced even when parsing throws; the lambda
                // defers building the string until trace logging is enabled.
                Logger.Trace(() => $"Parser lexed '{parser.GetDebugText()}'.");
            }
        }

        /// <inheritdoc />
        public IEnumerable<IStoredXssSqlListener> CreateListeners()
        {
            foreach (var factory in _factories)
            {
                // Each enumeration calls the factories again, so every caller gets fresh listeners
                // with empty stacks and construct lists.
                yield return factory();
            }
        }

        /// <summary>
        /// Determines whether a <see cref="Type" /> derived from <see cref="System.Data.Common.DbCommand" /> is supported by this
        /// TSql dialect.
        /// This method compares the name of the provided type to SqlCommand and EntityCommand, which are the command
        /// names used by packages Microsoft.Data.SqlClient and EntityFramework.
        /// </summary>
        /// <param name="dbCommandType">Type of the database command.</param>
        /// <returns>
        ///     <c>true</c> if this instance can parse the specified database command type; otherwise, <c>false</c>.
        /// </returns>
        public bool CanParseType(Type dbCommandType)
        {
            // Matching is by simple type name only, so any command class with one of these names
            // is accepted whatever its namespace.
            switch (dbCommandType.Name)
            {
                case "SqlCommand":
                case "EntityCommand":
                    return true;
                default:
                    return false;
            }
        }
    }
}
