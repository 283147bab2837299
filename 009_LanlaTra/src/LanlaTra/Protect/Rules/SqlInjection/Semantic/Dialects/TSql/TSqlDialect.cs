/*
 * Supplies the SQL Server dialect for the semantic analysis. It parses input with the T-SQL ANTLR
 * grammar and hands out four listeners, which pull statement, union, function and expression
 * constructs from the tree. The listener factories arrive through the constructor, so every
 * listener set is built by them.
 */
using System;
using System.Collections.Generic;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Antlr;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    public class TSqlDialect : ISqlSemanticDialect
    {
        private readonly Func<StatementSqlListener> _statementSqlListenerFactory;
        private readonly Func<UnionSqlListener> _unionSqlListenerFactory;
        private readonly Func<FunctionSqlListener> _functionSqlListenerFactory;
        private readonly Func<ExpressionSqlListener> _expressionSqlListenerFactory;

        public DatabaseType DatabaseType => DatabaseType.Sqlserver;

        public TSqlDialect(Func<StatementSqlListener> statementSqlListenerFactory, Func<UnionSqlListener> unionSqlListenerFactory, Func<FunctionSqlListener> functionSqlListenerFactory, Func<ExpressionSqlListener> expressionSqlListenerFactory)
        {
            _statementSqlListenerFactory = statementSqlListenerFactory;
            _unionSqlListenerFactory = unionSqlListenerFactory;
            _functionSqlListenerFactory = functionSqlListenerFactory;
            _expressionSqlListenerFactory = expressionSqlListenerFactory;
        }

        public IParseTree CreateParseTree(string sql)
        {
            var lexer = new TSqlLexer(new CaseInsensitiveAntlrInputStream(sql));
            lexer.ApplyTelrarioLoggingConventions();

            var parser = new TSqlParser(new CommonTokenStream(lexer));
            parser.ApplyTelrarioLoggingConventions();

            // Parses the whole input with the tsql_file rule and returns that rule's root context.
            return parser.tsql_file();
        }

        /// <summary>
        /// As an iterator, this calls the factories lazily on each enumeration, so enumerating
        /// twice builds new listener instances; walking the tree and calling ResolveConstructs must
        /// use the same instances from one enumeration.
        /// </summary>
        public IEnumerable<ISemanticSqlListener> CreateListeners()
        {
            yield return _statementSqlListenerFactory();
            yield return _unionSqlListenerFactory();
            yield return _functionSqlListenerFactory();
            yield return _expressionSqlListenerFactory();
        }
    }
}
