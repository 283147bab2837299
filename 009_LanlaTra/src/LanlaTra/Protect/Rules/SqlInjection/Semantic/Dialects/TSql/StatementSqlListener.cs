/*
 * Records one StatementConstruct per SQL clause in a parse tree, using a stack so that a nested
 * clause is handled while its enclosing clause is still open.
 */
using System.Collections.Generic;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    public class StatementSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        private readonly Stack<StatementConstruct> _context = new Stack<StatementConstruct>();
        private readonly ICollection<ISqlConstruct> _constructs = new LinkedList<ISqlConstruct>();
        private int _index;
        
        /// <summary>
        /// Index is taken on entry, counting clauses in pre-order, but the construct is stored on
        /// exit; with one nested clause the outer gets 0, the inner 1, and the list ends up as
        /// inner then outer.
        /// </summary>
        public override void EnterSql_clause(TSqlParser.Sql_clauseContext context)
        {
            _context.Push(new StatementConstruct()
            {
                Context = context.GetFindingContext(),
                Index = _index++
            });

            base.EnterSql_clause(context);
        }

        public override void ExitSql_clause(TSqlParser.Sql_clauseContext context)
        {
            var node = _context.Pop();

            _constructs.Add(node);

            base.ExitSql_clause(context);
        }
        
        public IEnumerable<ISqlConstruct> ResolveConstructs()
        {
            return _constructs;
        }
    }
}
