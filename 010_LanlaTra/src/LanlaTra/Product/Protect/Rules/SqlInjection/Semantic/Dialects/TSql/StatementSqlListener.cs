using System;
using System.Collections.Generic;

using Antlr4.Runtime;
using static Telrario.Antlr.Grammars.TSql.TSqlParser;

using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    /// <summary>
    /// Defines a listener that parses the AST of a TSQL query and determines all of the statements
    /// that it represents.
    /// </summary>
    public class StatementSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        /// <summary>
        /// Numbers statements in the order they are entered, starting at 0, so nested statements
        /// get later indices than their parent.
        /// </summary>
        private int _index;

        #region ISemanticSqlListener Members

        /// <summary>
        /// Called when entering a statement.
        /// </summary>
        /// <param name="context">The syntax context of the statement.</param>
        public override void EnterSql_clauses(Sql_clausesContext context)
        {
            // A stack pairs each exit with its matching enter, so nested sql_clauses close
            // innermost first.
            _context.Push(new StatementConstruct
            {
                Context = context.GetFindingContext(),
                Index   = _index++,
            });

            base.EnterSql_clauses(context);
        }

        /// <summary>
        /// Called when exiting a statement.
        /// </summary>
        /// <param name="context">The syntax context of the statement.</param>
        public override void ExitSql_clauses(Sql_clausesContext context)
        {
            // Pop relies on the walker calling Exit exactly once for each Enter; an unbalanced
            // walk throws on an empty stack.
            var statement = _context.Pop();

            // Constructs are added on exit, so inner statements appear before their parent even
            // though their Index is higher.
            _constructs.Add(statement);

            base.ExitSql_clauses(context);
        }

        /// <summary>
        /// Resolves all of the constructs that represent statements.
        /// </summary>
        /// <returns>All of the statement SQL constructs.</returns>
        public IEnumerable<ISqlConstruct> ResolveConstructs() => _constructs;
        #endregion

        /// <summary>
        /// Keeps track of which context we're currently in
        /// </summary>
        private readonly Stack<StatementConstruct> _context =
            new Stack<StatementConstruct>();

        /// <summary>
        /// Holds the statements as we walk the parse tree.
        /// </summary>
        private readonly ICollection<ISqlConstruct> _constructs =
            new LinkedList<ISqlConstruct>();
    }
}
