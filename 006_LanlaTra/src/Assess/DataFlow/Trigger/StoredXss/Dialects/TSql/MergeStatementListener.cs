/*
 * Walks T-SQL MERGE statements and, for each one whose target resolves to a table name, records
 * the literal values and column names of the first source among its table sources, emitting one
 * WriteStatementConstruct per such MERGE. State lives on a stack. Entering a MERGE pushes a
 * MergeStatementContext. Entering its table sources pushes a TableSourceContext that collects
 * VALUES expressions, table hints and column aliases. On leaving the table sources, those are
 * copied into the MERGE context, which is popped into a construct when the MERGE ends.
 * ResolveConstructs exposes everything gathered during the walk.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Antlr;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
	public class MergeStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
	{
		/// <summary>
		/// Sets, so values and hints that compare equal under their own equality are kept once per
		/// MERGE.
		/// </summary>
		private class MergeStatementContext(string targetTableName, string targetTableSchema)
		{
			public ICollection<WriteColumnReference> SourceHints { get; } = new HashSet<WriteColumnReference>();

			public ICollection<WriteColumnValue> SourceValues { get; } = new HashSet<WriteColumnValue>();

			public string TargetTableName { get; } = targetTableName;

			public string TargetTableSchema { get; } = targetTableSchema;
		}

		/// <summary>
		/// SourceIndex counts table source items already exited, so zero means the first source is
		/// still being read.
		/// </summary>
		private class TableSourceContext(string targetTableName, string targetTableSchema)
		{
			public ICollection<WriteColumnReference> SourceHints { get; } = new HashSet<WriteColumnReference>();

			public int SourceIndex { get; set; }

			public ICollection<WriteColumnValue> SourceValues { get; } = new HashSet<WriteColumnValue>();

			public string TargetTableName { get; } = targetTableName;

			public string TargetTableSchema { get; } = targetTableSchema;
		}

		/// <summary>
		/// Grows across the whole parse tree walk and is never cleared.
		/// </summary>
		private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();

		/// <summary>
		/// Holds both private context types, so handlers only act when TryPeakFor or TryPopFor
		/// yields the type they expect.
		/// </summary>
		private readonly Stack<object> _context = new();

		public override void EnterMerge_statement(TSqlParser.Merge_statementContext context)
		{
			// When the target is not a full table name, or its name does not resolve, nothing is
			// pushed and every later handler for this MERGE finds no context.
			var fullTableName = context.ddl_object().full_table_name();
			var tableName = fullTableName is null ? null : TSqlNormalizationHelper.GetIdText(fullTableName.table);
			var tableSchema = fullTableName is null ? null : TSqlNormalizationHelper.GetIdText(fullTableName.schema);

			if (tableName is not null)
			{
				_context.Push(new MergeStatementContext(tableName, tableSchema));
			}

			base.EnterMerge_statement(context);
		}

		public override void ExitMerge_statement(TSqlParser.Merge_statementContext context)
		{
			if (_context.TryPopFor(out MergeStatementContext mergeContext))
			{
				// Snapshots the sets into lists before the context is discarded.
				var sourceHints = mergeContext.SourceHints.ToList();
				var sourceValues = mergeContext.SourceValues.ToList();

				_constructs.Add(new WriteStatementConstruct(sourceHints, sourceValues));
			}

			base.ExitMerge_statement(context);
		}

		public override void EnterTable_sources(TSqlParser.Table_sourcesContext context)
		{
			// Table sources outside a tracked MERGE get no context.
			if (_context.TryPeakFor(out MergeStatementContext mergeStatementContext))
			{
				_context.Push(
					new TableSourceContext(mergeStatementContext.TargetTableName, mergeStatementContext.TargetTableSchema)
				);
			}

			base.EnterTable_sources(context);
		}

		public override void ExitTable_sources(TSqlParser.Table_sourcesContext context)
		{
			// Both conditions are needed: the source context must be popped and the MERGE context
			// beneath it found before results are copied upward.
			if (_context.TryPopFor(out TableSourceContext tableSourceContext) &&
				_context.TryPeakFor(out MergeStatementContext mergeStatementContext))
			{
				foreach (var sourceValue in tableSourceContext.SourceValues)
				{
					mergeStatementContext.SourceValues.Add(sourceValue);
				}

				foreach (var sourceHint in tableSourceContext.SourceHints)
				{
					mergeStatementContext.SourceHints.Add(sourceHint);
				}
			}

			base.ExitTable_sources(context);
		}

		public override void ExitTable_source_item(TSqlParser.Table_source_itemContext context)
		{
			if (_context.TryPeakFor(out TableSourceContext tableSourceContext))
			{
				// Advanced on exit, so a VALUES list, hints or aliases inside the first item still
				// see zero.
				tableSourceContext.SourceIndex++;
			}

			base.ExitTable_source_item(context);
		}

		public override void EnterTable_value_constructor(TSqlParser.Table_value_constructorContext context)
		{
			// we only collect source values for the first source after MERGE INTO
			if (_context.TryPeakFor(out TableSourceContext tableSourceContext) && tableSourceContext.SourceIndex == 0)
			{
				// For VALUES (1,'a'),(2,'b'), the text 'b' is stored with row 1 and column 1.
				var rowIndex = 0;
				foreach (var expressionList in context.expression_list())
				{
					var columnIndex = 0;
					foreach (var expression in expressionList.expression())
					{
						tableSourceContext.SourceValues.Add(new(
							expression.GetTextWithIgnoredChannels(),
							rowIndex,
							columnIndex
						));

						columnIndex++;
					}

					rowIndex++;
				}
			}

			base.EnterTable_value_constructor(context);
		}

		public override void EnterWith_table_hints(TSqlParser.With_table_hintsContext context)
		{
            // we only collect source values for the first source after MERGE INTO
            if (_context.TryPeakFor(out TableSourceContext tableSourceContext) && tableSourceContext.SourceIndex == 0)
			{
				var columnIndex = 0;
				foreach (var tableHint in context.table_hint())
				{
					// Only hints with exactly one ID become column names; columnIndex still
					// advances for every hint, so positions match hint order.
					if (tableHint.ID().Length == 1)
					{
						var columnName = TSqlNormalizationHelper.GetIdText(tableHint.ID(0));
						if (columnName is not null)
						{
							tableSourceContext.SourceHints.Add(new(
							columnName,
							columnIndex,
							tableSourceContext.TargetTableName,
							tableSourceContext.TargetTableSchema
							));
						}
					}

					columnIndex++;
				}
			}

			base.EnterWith_table_hints(context);
		}

		public override void EnterColumn_alias_list(TSqlParser.Column_alias_listContext context)
		{
			// we only collect source values for the first source after MERGE INTO
			if (_context.TryPeakFor(out TableSourceContext tableSourceContext) && tableSourceContext.SourceIndex == 0)
			{
				var columnIndex = 0;
				foreach (var columnAlias in context.column_alias())
				{
					var columnName = TSqlNormalizationHelper.GetIdText(columnAlias.id());
					// Unresolved aliases are skipped but still consume a column position.
					if (columnName is not null)
					{
						tableSourceContext.SourceHints.Add(new(
							columnName,
							columnIndex,
							tableSourceContext.TargetTableName,
							tableSourceContext.TargetTableSchema
						));
					}

					columnIndex++;
				}
			}

			base.EnterColumn_alias_list(context);
		}

		/// <summary>
		/// Returns the live collection, so it is complete only after the walk finishes.
		/// </summary>
		public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs() => _constructs;
	}
}
