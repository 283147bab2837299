/*
 * Walks a T-SQL parse tree and turns each UPDATE whose target table name resolves into a
 * WriteStatementConstruct that pairs the assigned columns with their value text. Entering an
 * UPDATE pushes a per-statement context holding the table and schema. Each SET element then adds a
 * column and a value to the top context. Leaving the statement pops that context and records the
 * construct. Because ResolveConstructs returns the accumulated list, call it after the walk.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Tree;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects.TSql
{
	public class UpdateStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
	{
		public override void EnterUpdate_statement(TSqlParser.Update_statementContext context)
		{
			// The counter restarts for each statement, so SET elements are numbered from zero.
			_columnIndex = 0;

			var targetTable = context?.ddl_object()?.full_table_name();

			if (targetTable != null)
			{
				var tableName = TSqlNormalizationHelper.GetIdText(targetTable.table);
				var tableSchema = TSqlNormalizationHelper.GetIdText(targetTable.schema);

				// Without a table name no context is pushed, and that statement's SET elements are
				// not collected.
				if (tableName != null)
				{
					_context.Push(new UpdateStatementContext(tableName, tableSchema));
				}
			}

			base.EnterUpdate_statement(context);
		}

		public override void ExitUpdate_statement(TSqlParser.Update_statementContext context)
		{
			if (_context.TryPop(out var updateStatementContext))
			{
				var columns = updateStatementContext.Columns.ToList();
				var values = updateStatementContext.Values.ToList();

				_constructs.Add(new WriteStatementConstruct(columns, values));
			}

			base.EnterUpdate_statement(context);
		}

		public override void EnterUpdate_elem(TSqlParser.Update_elemContext context)
		{
			// Variable assignments are skipped but still take an index: in SET @x = 1, a = 2,
			// column a gets index 1.
			if (context.LOCAL_ID() == null)
			{
				if (_context.TryPeak(out var updateStatementContext))
				{
					var columnReference = context.full_column_name()?.column_name;
					var columnName = TSqlNormalizationHelper.GetIdText(columnReference);
					var value = context.expression()?.GetTextWithIgnoredChannels();

					// Elements missing either the column name or the expression are dropped.
					if (columnName != null && value != null)
					{
						updateStatementContext.Columns.Add(new WriteColumnReference(columnName, _columnIndex, updateStatementContext.TableName, updateStatementContext.TableSchema));
						updateStatementContext.Values.Add(new WriteColumnValue(value, 0, _columnIndex));
					}
				}
			}

			_columnIndex++;
			base.EnterUpdate_elem(context);
		}

		public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
		{
			return _constructs;
		}

		private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
		private readonly Stack<UpdateStatementContext> _context = new();
		private int _columnIndex;

		private class UpdateStatementContext
		{
			public string TableName { get; }
			public string TableSchema { get; }

			public ICollection<WriteColumnReference> Columns { get; } = new HashSet<WriteColumnReference>();
			public ICollection<WriteColumnValue> Values { get; } = new HashSet<WriteColumnValue>();

			public UpdateStatementContext(string tableName, string tableSchema)
			{
				TableName = tableName;
				TableSchema = tableSchema;
			}
		}
	}
}
