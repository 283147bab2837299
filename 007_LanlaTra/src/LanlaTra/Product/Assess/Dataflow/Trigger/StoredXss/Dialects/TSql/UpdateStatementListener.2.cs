using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Misc;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
	/// <summary>
	/// Resolves a T-SQL UPDATE statement parse tree and resolves known patterns of interest that would result in non-encoded
	/// data being inserted into a datastore.<br />
	/// For this implementation of <see cref="IStoredXssSqlListener"/>, column references and the expressions they are set to
	/// will be resolved into a <see cref="WriteStatementConstruct"/>.
	/// </summary>
	public partial class UpdateStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
	{
		/// <summary>
		/// List of resolved constructs that may be referenced later by an external consumer
		/// </summary>
		private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
		/// <summary>
		/// Context handling stack
		/// </summary>
		/// <remarks>
		/// Contexts are pushed when the <see cref="EnterUpdate_statement"/> method is invoked. <see cref="UpdateStatementContext"/>
		/// instances are used to collect values within the context of the UPDATE statement, in the event that nested elements are present.
		/// <br />
		/// In the event a consumer is concerned about a context collection within a different UPDATE statement, they can allow that
		/// context to be pushed onto the stack, and handle the management of popping that particular collection.
		/// </remarks>
		private readonly Stack<UpdateStatementContext> _context = new();
		/// <summary>
		/// Tracks the column index, the ordinal position of the element being read within the UPDATE statement
		/// </summary>
		private int _columnIndex = 0;
		
		/// <summary>
		/// Invoked when a UPDATE statement is discovered. The column index is reset, and when a destination table is discovered,
		/// the UPDATE context is pushed onto the internal context stack.<br />
		/// The destination is only tracked if the table name is non-empty.
		/// </summary>
		/// <param name="context">The resolved T-SQL UPDATE statement parse node</param>
		public override void EnterUpdate_statement([NotNull] TSqlParser.Update_statementContext context)
		{
			// Reset per statement so ordinals start at 0 in each UPDATE. For example, SET a = 1, b
			// = 2 gives a index 0 and b index 1.
			_columnIndex = 0;

			var tableNameNode = context?.ddl_object()?.full_table_name();

			// Only a target with a full table name pushes a context. Otherwise no context is
			// pushed and the statement's elements are not recorded.
			if (tableNameNode is not null)
			{
				string tableName = TSqlNormalizationHelper.GetIdText(tableNameNode.table);
				// Schema may be null when the table name is not qualified.
				string schema     = TSqlNormalizationHelper.GetIdText(tableNameNode.schema);

				if (tableName is not null)
				{
					_context.Push(new UpdateStatementContext(tableName, schema));
				}
			}

			base.EnterUpdate_statement(context);
		}

		/// <summary>
		/// Invoked when a UPDATE statement concludes. If a context was tracked for the UPDATE statement, its collected
		/// column references and values are resolved into a <see cref="WriteStatementConstruct"/>
		/// that is pushed into <see cref="_constructs"/>.
		/// </summary>
		/// <param name="context">The resolved T-SQL UPDATE statement parse node</param>
		public override void ExitUpdate_statement([NotNull] TSqlParser.Update_statementContext context)
		{
			// TryPop fails on an empty stack, so no construct is added when no context is tracked.
			if (_context.TryPop(out var contextValue))
			{
				// Copies the collected sets into lists for the construct.
				var columns = contextValue.Columns.ToList();
				var values  = contextValue.Values.ToList();

				_constructs.Add(new WriteStatementConstruct(columns, values));
			}

			base.EnterUpdate_statement(context);
		}

		/// <summary>
		/// Invoked when an element within the UPDATE statement is discovered. All <see cref="UpdateStatementContext"/> instances are retrieved from the top (Peek) of
		/// the <see cref="_context"/> stack, and values are collected based on the parse tree element within the statement.
		/// </summary>
		/// <param name="context">The resolved T-SQL UPDATE element parse node</param>
		public override void EnterUpdate_elem([NotNull] TSqlParser.Update_elemContext context)
		{
			// Elements with a LOCAL_ID assign to a variable, as in SET @x = 1, not to a column, so
			// they are not recorded.
			if (context.LOCAL_ID() is null && _context.TryPeak(out var updateStatementContext))
			{
				var columnNameNode  = context.full_column_name();
				var columnValueNode = context.expression();

				var columnName  = TSqlNormalizationHelper.GetIdText(columnNameNode?.column_name);

				var columnValue = columnValueNode?.GetTextWithIgnoredChannels();

				// An element is recorded only when both the column name and its value text
				// resolve.
				if (columnName is not null && columnValue is not null)
				{
					updateStatementContext.Columns.Add(
						new WriteColumnReference(columnName, _columnIndex, updateStatementContext.TableName, updateStatementContext.TableSchema));

					// The value carries the same ordinal as its column reference, which pairs the
					// two.
					updateStatementContext.Values.Add(new WriteColumnValue(columnValue, 0, _columnIndex));
				}
			}

			// Incremented even for skipped elements, so ordinals match the position in the SET
			// list. For example, SET @v = 1, c = 2 gives c index 1.
			_columnIndex += 1;
			
			base.EnterUpdate_elem(context);
		}

		public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
			=> _constructs;
	}
}
