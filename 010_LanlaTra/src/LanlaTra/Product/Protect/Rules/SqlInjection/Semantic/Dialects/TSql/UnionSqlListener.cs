/*
 * Walks a T-SQL parse tree and keeps a stack of the union and select clause currently open.
 * Entering a union pushes a UnionConstruct, and a query specification met directly under it pushes
 * a select clause. Tables and columns go to that clause while it is on top, and it is attached to
 * its union on exit. Each union is stored when it exits, and ResolveConstructs returns the stored
 * unions.
 */
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
	/// <summary>
	/// Collects union constructs, with their select clauses, tables and columns, from a T-Sql parse tree.
	/// </summary>
	/// <seealso cref="ISemanticSqlListener" />
	public class UnionSqlListener : TSqlParserBaseListener, ISemanticSqlListener
	{
		/// <summary>
		/// Holds UnionConstruct and UnionSelectClause objects; only the top item decides where a
		/// child is recorded.
		/// </summary>
		private readonly Stack<object> _context = new Stack<object>();
		/// <summary>
		/// Unions are stored in exit order, so a nested union is stored before the union that
		/// encloses it.
		/// </summary>
		private readonly ICollection<ISqlConstruct> _constructs = new LinkedList<ISqlConstruct>();

		/// <inheritdoc />
		public override void EnterSql_union(TSqlParser.Sql_unionContext context)
		{
			_context.Push(new UnionConstruct
			{
				Context = context.GetFindingContext()
			});

			base.EnterSql_union(context);
		}

		/// <inheritdoc />
		public override void ExitSql_union(TSqlParser.Sql_unionContext context)
		{
			// The cast relies on enter and exit calls nesting, which leaves this union's own
			// construct on top.
			var union = (UnionConstruct)_context.Pop();
			_constructs.Add(union);

			base.ExitSql_union(context);
		}

		/// <inheritdoc />
		public override void EnterQuery_specification(TSqlParser.Query_specificationContext context)
		{
			// A query specification nested inside a select clause sees a clause on top and pushes
			// nothing, so its tables are added to that outer clause.
			if (_context.Any() && _context.Peek() is UnionConstruct)
			{
				_context.Push(new UnionSelectClause
				{
					Context = context.GetFindingContext()
				});
			}

			base.EnterQuery_specification(context);
		}

		/// <inheritdoc />
		public override void ExitQuery_specification(TSqlParser.Query_specificationContext context)
		{
			if (_context.Any() && _context.Peek() is UnionSelectClause selectClause)
			{
				// Enter pushed this clause only over a union, so the item now on top is the owning
				// UnionConstruct.
				var select = (UnionSelectClause)_context.Pop();
				((UnionConstruct)_context.Peek()).SelectClauses.Add(select);
			}

			base.ExitQuery_specification(context);
		}

		/// <inheritdoc />
		public override void EnterTable_name(TSqlParser.Table_nameContext context)
		{
			if (_context.Any() && _context.Peek() is UnionSelectClause selectClause)
			{
				// Table_name has no server part, so Server stays null here.
				selectClause.Tables.Add(new UnionSelectClauseTable
				{
					Context = context.GetFindingContext(),
					Id = context.table.GetText(),
					Database = context.database?.GetText(),
					Schema = context.schema?.GetText()
				});
			}

			base.EnterTable_name(context);
		}

		/// <inheritdoc />
		public override void EnterFull_table_name(TSqlParser.Full_table_nameContext context)
		{
			if (_context.Any() && _context.Peek() is UnionSelectClause selectClause)
			{
				selectClause.Tables.Add(new UnionSelectClauseTable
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

		/// <inheritdoc />
		public override void EnterColumn_elem(TSqlParser.Column_elemContext context)
		{
			// Column elements with no full column name, such as computed expressions, are skipped.
			if (_context.Any() && _context.Peek() is UnionSelectClause selectClause && context.full_column_name() != null)
			{
				selectClause.Columns.Add(new UnionSelectClauseColumn
				{
					Context = context.GetFindingContext(),
					Name = context.full_column_name().GetText()
				});
			}

			base.EnterColumn_elem(context);
		}

		/// <inheritdoc />
		public IEnumerable<ISqlConstruct> ResolveConstructs()
		{
			// Returns the collection the listener keeps filling, not a copy.
			return _constructs;
		}
	}

}
