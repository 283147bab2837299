/*
 * Numbers each SQL clause in the order the walker enters it. A StatementConstruct is pushed onto a
 * stack on entry and moved to the result list on exit. Because items are stored on exit, a clause
 * nested in another is listed before its parent but keeps the higher index. For example, if the
 * outer clause gets 0 and the inner gets 1, the list order is 1, 0.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    using System.Collections.Generic;
    using global::Telrario.Antlr.Grammars.TSql;
    using Constructs;

    public class StatementSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        private readonly Stack<StatementConstruct> _context = new Stack<StatementConstruct>();
        private readonly ICollection<ISqlConstruct> _constructs = new LinkedList<ISqlConstruct>();
        /// <summary>
        /// Never reset, so indexes keep counting up across every tree this instance walks.
        /// </summary>
        private int _index;

        public override void EnterSql_clause(TSqlParser.Sql_clauseContext context)
        {
            _context.Push(new StatementConstruct
            {
                Context = context.GetFindingContext(),
                Index = _index++
            });

            base.EnterSql_clause(context);
        }

        public override void ExitSql_clause(TSqlParser.Sql_clauseContext context)
        {
            // Pairs with the push in EnterSql_clause, so the item popped is the one for this
            // clause.
            var item = _context.Pop();
            _constructs.Add(item);

            base.ExitSql_clause(context);
        }

        public IEnumerable<ISqlConstruct> ResolveConstructs() => _constructs;
    }
}
