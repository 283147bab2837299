using System.Collections.Generic;
using System.Linq;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
	// Summary:
	//     Record to contain the identified stored XSS trigger result.
	//
	// Parameters:
	//   ReadSqlText:
	//     SQL for the read that responded with the HTML
	//
	//   WriteSqlText:
	//     SQL for the write that wrote the HTML
	//
	//   WriteTimestamp:
	//     Time of the write
	//
	//   WriteRequestUrl:
	//     URL of the request that performed the write that was read by the read
	//     event
	//
	//   TaintedTableFullName:
	//     Full table name in which the tainted data was stored
	//
	//   TaintedColumnName:
	//     Name of the column in which the tainted data was stored
	public record TaintedStoredXssResult(string ReadSqlText, string WriteSqlText, System.DateTimeOffset WriteTimestamp, string WriteRequestUrl, string TaintedTableFullName, string TaintedColumnName) : StoredXssResult;
}
namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects.TSql
{
	//
	// Summary:
	//     Listener for a T-SQL merge statement.
	public class MergeStatementListener : Telrario.Antlr.Grammars.TSql.TSqlParserBaseListener, LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects.TSql.IStoredXssSqlListener, Antlr4.Runtime.Tree.IParseTreeListener
	{
		/// <summary>
		/// Filled as each merge statement is exited, and returned as-is by ResolveConstructs.
		/// </summary>
		private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
		/// <summary>
		/// Holds the merge and source contexts as a stack, so nested statements pair up with their
		/// own sources.
		/// </summary>
		private readonly Stack<object> _context = new Stack<object>();

		//
		// Summary:
		//     Starts collecting the sources of the current merge statement.
		public override void EnterTable_sources(Telrario.Antlr.Grammars.TSql.TSqlParser.Table_sourcesContext context)
		{
			// A source context is opened only inside a merge statement, so table sources of other
			// statements never collect hints or values.
			if (StackExtensions.TryPeakFor<MergeStatementContext>(_context, out var mergeContext))
			{
				// The source copies the merge target's name and schema so that each column
				// reference it creates points at the table being written, not at the source table.
				_context.Push(new TableSourceContext(mergeContext.TargetTableName, mergeContext.TargetTableSchema));
			}
			base.EnterTable_sources(context);
		}

		//
		// Summary:
		//     Hands the collected source hints and values to the enclosing merge statement.
		public override void ExitTable_sources(TSqlParser.Table_sourcesContext context)
		{
			// The source context is popped before the merge context is peeked, because the merge
			// context sits directly beneath it on the stack.
			if (StackExtensions.TryPopFor<TableSourceContext>(_context, out var tableSource)
				&& StackExtensions.TryPeakFor<MergeStatementContext>(_context, out var mergeContext))
			{
				foreach (var value in tableSource.SourceValues)
				{
					mergeContext.SourceValues.Add(value);
				}
				foreach (var hint in tableSource.SourceHints)
				{
					mergeContext.SourceHints.Add(hint);
				}
			}
			base.ExitTable_sources(context);
		}

		//
		// Summary:
		//     Adds a write construct for the collected source values of the merge statement.
		//
		// Parameters:
		//   context:
		//     Merge statement context.
		public override void ExitMerge_statement(Telrario.Antlr.Grammars.TSql.TSqlParser.Merge_statementContext context)
		{
			// Merge contexts are pushed only when the target table name resolves, so a MERGE whose
			// target has no readable name yields no write construct.
			if (StackExtensions.TryPopFor<MergeStatementContext>(_context, out var mergeContext))
			{
				// Hints and values are copied into lists here; both come from sets, so duplicate
				// entries have already been merged.
				List<WriteColumnReference> references = mergeContext.SourceHints.ToList();
				List<WriteColumnValue> values = mergeContext.SourceValues.ToList();
				_constructs.Add(new WriteStatementConstruct(references, values));
			}
			base.ExitMerge_statement(context);
		}

		//
		// Summary:
		//     Records the target table of the merge statement.
		public override void EnterMerge_statement(Telrario.Antlr.Grammars.TSql.TSqlParser.Merge_statementContext context)
		{
			var fullTableName = context.ddl_object().full_table_name();
			string tableName = TSqlNormalizationHelper.GetIdText(fullTableName.table);
			string schemaName = TSqlNormalizationHelper.GetIdText(fullTableName.schema);
			if (tableName != null)
			{
				_context.Push(new MergeStatementContext(tableName, schemaName));
			}
			base.EnterMerge_statement(context);
		}

		//
		// Summary:
		//     Increments the source context index.
		public override void ExitTable_source_item(Telrario.Antlr.Grammars.TSql.TSqlParser.Table_source_itemContext context)
		{
			if (StackExtensions.TryPeakFor<TableSourceContext>(_context, out var tableSource))
			{
				// Counted on exit, so the first item's nested alias lists, hints and value
				// constructors all see index 0 while they are being visited.
				tableSource.SourceIndex++;
			}
			base.ExitTable_source_item(context);
		}

		//
		// Summary:
		//     Collects the column names of the first source's alias list.
		public override void EnterColumn_alias_list(Telrario.Antlr.Grammars.TSql.TSqlParser.Column_alias_listContext context)
		{
			// Only the first source item (index 0) contributes hints; later items, such as joined
			// tables, are skipped because SourceIndex has already been incremented past zero.
			if (StackExtensions.TryPeakFor<TableSourceContext>(_context, out var tableSource) && tableSource.SourceIndex == 0)
			{
				int columnIndex = 0;
				foreach (var alias in context.column_alias())
				{
					string columnName = TSqlNormalizationHelper.GetIdText(alias.id());
					if (columnName != null)
					{
						tableSource.SourceHints.Add(new WriteColumnReference(columnName, columnIndex, tableSource.TargetTableName, tableSource.TargetTableSchema));
					}
					// The index advances even when a name cannot be resolved, so later names keep
					// the position that matches their value column. For example, with aliases (a,
					// ?, c), c still gets index 2.
					columnIndex++;
				}
			}
			base.EnterColumn_alias_list(context);
		}

		//
		// Summary:
		//     Collects the column names given as table hints of the first source.
		public override void EnterWith_table_hints(Telrario.Antlr.Grammars.TSql.TSqlParser.With_table_hintsContext context)
		{
			if (StackExtensions.TryPeakFor<TableSourceContext>(_context, out var tableSource) && tableSource.SourceIndex == 0)
			{
				int columnIndex = 0;
				foreach (var hint in context.table_hint())
				{
					// Only hints made of a single identifier are taken as column names; any other
					// hint still takes up a column position.
					if (hint.ID().Length == 1)
					{
						string columnName = TSqlNormalizationHelper.GetIdText(hint.ID(0));
						if (columnName != null)
						{
							tableSource.SourceHints.Add(new WriteColumnReference(columnName, columnIndex, tableSource.TargetTableName, tableSource.TargetTableSchema));
						}
					}
					columnIndex++;
				}
			}
			base.EnterWith_table_hints(context);
		}

		//
		// Summary:
		//     Collects the values of the first source's table value constructor.
		public override void EnterTable_value_constructor(Telrario.Antlr.Grammars.TSql.TSqlParser.Table_value_constructorContext context)
		{
			if (StackExtensions.TryPeakFor<TableSourceContext>(_context, out var tableSource) && tableSource.SourceIndex == 0)
			{
				int rowIndex = 0;
				foreach (var expressionList in context.expression_list())
				{
					int columnIndex = 0;
					foreach (var expression in expressionList.expression())
					{
						// Each value keeps its row and column position, so a value can later be
						// paired with the reference that has the same column index. For example,
						// VALUES (1,'x'),(2,'y') gives 'y' at row 1, column 1.
						tableSource.SourceValues.Add(new WriteColumnValue(AntlrExtensions.GetTextWithIgnoredChannels(expression), rowIndex, columnIndex));
						columnIndex++;
					}
					rowIndex++;
				}
			}
			base.EnterTable_value_constructor(context);
		}

		//
		// Summary:
		//     Obtain the found constructs.
		//
		// Returns:
		//     Constructs created during the listener's runtime.
		public System.Collections.Generic.IEnumerable<LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs.IStoredXssSqlConstruct> ResolveConstructs()
		{
			return _constructs;
		}

		private class MergeStatementContext
		{
			public MergeStatementContext(string targetTableName, string targetTableSchema)
			{
				TargetTableName = targetTableName;
				TargetTableSchema = targetTableSchema;
			}

			public string TargetTableName { get; }

			public string TargetTableSchema { get; }

			/// <summary>
			/// Sets, so a hint or value that is added twice is kept only once.
			/// </summary>
			public ICollection<WriteColumnReference> SourceHints { get; } = new HashSet<WriteColumnReference>();

			public ICollection<WriteColumnValue> SourceValues { get; } = new HashSet<WriteColumnValue>();
		}

		private class TableSourceContext
		{
			public TableSourceContext(string targetTableName, string targetTableSchema)
			{
				TargetTableName = targetTableName;
				TargetTableSchema = targetTableSchema;
			}

			public string TargetTableName { get; }

			public string TargetTableSchema { get; }

			public int SourceIndex { get; set; }

			public ICollection<WriteColumnReference> SourceHints { get; } = new HashSet<WriteColumnReference>();

			public ICollection<WriteColumnValue> SourceValues { get; } = new HashSet<WriteColumnValue>();
		}
	}
}
