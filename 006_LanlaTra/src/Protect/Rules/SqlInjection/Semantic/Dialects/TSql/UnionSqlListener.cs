/*
 * Collects UNION structure from a T-SQL parse tree using one stack that holds both UnionConstruct
 * and UnionSelectClause objects. Entering sql_union pushes a union. A query specification entered
 * while a union is on top pushes a select clause. Tables and columns are appended to whatever
 * clause is on top. On exit, a clause is popped and attached to the union beneath it, and a union
 * is popped and stored, so ResolveConstructs returns completed unions in the order they close.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    using global::Telrario.Antlr.Grammars.TSql;
    using Constructs;
    using System.Linq;
    using System.Collections.Generic;

    public class UnionSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        /// <summary>
        /// Typed as object because it holds both unions and clauses. Handlers decide what to do by
        /// checking the type of the top item.
        /// </summary>
        private readonly Stack<object> _context = new Stack<object>();
        private readonly ICollection<ISqlConstruct> _constructs = new LinkedList<ISqlConstruct>();

        public override void EnterSql_union(TSqlParser.Sql_unionContext context)
        {
            _context.Push(new UnionConstruct { Context = context.GetFindingContext() });
            base.EnterSql_union(context);
        }

        public override void ExitSql_union(TSqlParser.Sql_unionContext context)
        {
            // Pairs with the push in EnterSql_union. The cast expects the union to be back on top
            // once its clauses have been popped.
            var union = (UnionConstruct) _context.Pop();
            _constructs.Add(union);

            base.ExitSql_union(context);
        }

        public override void EnterQuery_specification(TSqlParser.Query_specificationContext context)
        {
            // Only a query specification whose nearest open item is a union becomes a clause.
            // Elsewhere the stack is left unchanged.
            if (_context.Any() && _context.Peek() is UnionConstruct)
            {
                _context.Push(new UnionSelectClause { Context = context.GetFindingContext() });
            }
            base.EnterQuery_specification(context);
        }

        public override void ExitQuery_specification(TSqlParser.Query_specificationContext context)
        {
            if (_context.Any() && _context.Peek() is UnionSelectClause clause)
            {
                var clauseClass = (UnionSelectClause) _context.Pop();
                ((UnionConstruct) _context.Peek()).SelectClauses.Add(clauseClass);
            }
            base.ExitQuery_specification(context);
        }

        /// <summary>
        /// Table names are recorded only while a union select clause is on top. For example,
        /// db.dbo.users gives Id users, Schema dbo and Database db. GetText keeps any brackets.
        /// </summary>
        public override void EnterTable_name(TSqlParser.Table_nameContext context)
        {
            if (_context.Any() && _context.Peek() is UnionSelectClause clause)
            {
                clause.Tables.Add(new UnionSelectClauseTable
                {
                    Context = context.GetFindingContext(),
                    Id = context.table.GetText(),
                    Database = context.database?.GetText(),
                    Schema = context.schema?.GetText()
                });
            }
            base.EnterTable_name(context);
        }

        /// <summary>
        /// Same as EnterTable_name, but for the full form, which can also carry a server qualifier.
        /// </summary>
        public override void EnterFull_table_name(TSqlParser.Full_table_nameContext context)
        {
            if (_context.Any() && _context.Peek() is UnionSelectClause clause)
            {
                clause.Tables.Add(new UnionSelectClauseTable
                {
                    Context = context.GetFindingContext(),
                    Id = context.table.GetText(),
                    Database = context.database?.GetText(),
                    Schema = context.schema?.GetText(),
                    Server = context.server?.GetText()
                });
            }
            base.EnterFull_table_name(context);
        }

        /// <summary>
        /// Adds a column only when a union select clause is open, taking its name from the
        /// column_name label as written.
        /// </summary>
        public override void EnterColumn_elem(TSqlParser.Column_elemContext context)
        {
            if (_context.Any() && _context.Peek() is UnionSelectClause clause)
            {
                clause.Columns.Add(new UnionSelectClauseColumn
                {
                    Context = context.GetFindingContext(),
                    Name = context.column_name.GetText()
                });
            }
            base.EnterColumn_elem(context);
        }

        public IEnumerable<ISqlConstruct> ResolveConstructs() => _constructs;
    }
}
