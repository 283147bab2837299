/*
 * Walks a T-SQL parse tree through ANTLR listener callbacks and collects each UNION as a
 * UnionConstruct with its select clauses, tables and columns. A stack tracks the node being built.
 * Entering a union pushes a UnionConstruct, and a query specification directly under it pushes a
 * UnionSelectClause. Table and column callbacks attach to the clause on top. On exit, clauses move
 * into their union and unions move into the results.
 */
using System.Collections.Generic;
using System.Linq;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    public class UnionSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        /// <summary>
        /// Only UnionConstruct and UnionSelectClause are ever pushed, which the casts on exit
        /// depend on.
        /// </summary>
        private readonly Stack<object> _context = new Stack<object>();
        private readonly ICollection<ISqlConstruct> _constructs = new LinkedList<ISqlConstruct>();

        public override void EnterSql_union(TSqlParser.Sql_unionContext context)
        {
            _context.Push(new UnionConstruct{ Context = context.GetFindingContext() });
            base.EnterSql_union(context);
        }

        public override void ExitSql_union(TSqlParser.Sql_unionContext context)
        {
            // Unions finish innermost first, so a nested union is added to the results before the
            // union around it.
            var node = (UnionConstruct) _context.Pop();
            _constructs.Add(node);
            base.ExitSql_union(context);
        }

        public override void EnterQuery_specification(TSqlParser.Query_specificationContext context)
        {
            // The clause is pushed only when a union is on top, so query specifications outside a
            // union are not collected.
            if (_context.Any() && _context.Peek() is UnionConstruct)
                _context.Push(new UnionSelectClause { Context = context.GetFindingContext() });

            base.EnterQuery_specification(context);
        }

        public override void ExitQuery_specification(TSqlParser.Query_specificationContext context)
        {
            // After the clause is popped, the union below it is on top, and the clause is appended
            // to that union in the order clauses close.
            if (_context.Any() && _context.Peek() is UnionSelectClause node)
            {
                _context.Pop();
                ((UnionConstruct)_context.Peek()).SelectClauses.Add(node);
            }
            
            base.ExitQuery_specification(context);
        }

        public override void EnterTable_name(TSqlParser.Table_nameContext context)
        {
            // Database and Schema stay null when the name lacks those parts. EnterFull_table_name
            // below does the same and also keeps Server.
            if (_context.Any() && _context.Peek() is UnionSelectClause node)
                node.Tables.Add(
                    new UnionSelectClauseTable
                    {
                        Context = context.GetFindingContext(),
                        Id = context.table.GetText(),
                        Database = context.database?.GetText(),
                        Schema = context.schema?.GetText()
                    });

            base.EnterTable_name(context);
        }

        public override void EnterFull_table_name(TSqlParser.Full_table_nameContext context)
        {
            if (_context.Any() && _context.Peek() is UnionSelectClause node)
                node.Tables.Add(
                    new UnionSelectClauseTable
                    {
                        Context = context.GetFindingContext(),
                        Id = context.table.GetText(),
                        Database = context.database?.GetText(),
                        Schema = context.schema?.GetText(),
                        Server = context.server?.GetText()
                    });

            base.EnterFull_table_name(context);
        }

        public override void EnterColumn_elem(TSqlParser.Column_elemContext context)
        {
            if (_context.Any() && _context.Peek() is UnionSelectClause node)
                node.Columns.Add(
                    new UnionSelectClauseColumn {Context = context.GetFindingContext(), Name = context.column_name.GetText()});

            base.EnterColumn_elem(context);
        }

        /// <summary>
        /// Returns the field itself, so the caller sees every finished union in completion order.
        /// </summary>
        public IEnumerable<ISqlConstruct> ResolveConstructs() => 
            _constructs;
    }
}
