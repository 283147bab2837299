using System.Collections.Generic;
using System.Linq;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql;

public class MergeStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
{
    public override void EnterMerge_statement(TSqlParser.Merge_statementContext context)
    {
        var mergeIdentifierCtx = context.ddl_object().full_table_name();
        var targetTableName = TSqlNormalizationHelper.GetIdText(mergeIdentifierCtx?.table);
        var targetTableSchema = TSqlNormalizationHelper.GetIdText(mergeIdentifierCtx?.schema);

        if (targetTableName != null)
        {
            _context.Push(new MergeStatementContext(targetTableName, targetTableSchema));
        }

        base.EnterMerge_statement(context);
    }

    public override void ExitMerge_statement(TSqlParser.Merge_statementContext context)
    {
        if (_context.TryPopFor<MergeStatementContext>(out var mergeContext))
        {
            var sourceColumns = mergeContext.SourceHints.ToList();
            var sourceValues = mergeContext.SourceValues.ToList();
            var construct = new WriteStatementConstruct(sourceColumns, sourceValues);
            _constructs.Add(construct);
        }

        base.ExitMerge_statement(context);
    }

    public override void EnterTable_sources(TSqlParser.Table_sourcesContext context)
    {
        if (_context.TryPeakFor<MergeStatementContext>(out var mergeContext))
        {
            _context.Push(new TableSourceContext(
                mergeContext.TargetTableName,
                mergeContext.TargetTableSchema));
        }

        base.EnterTable_sources(context);
    }

    public override void ExitTable_sources(TSqlParser.Table_sourcesContext context)
    {
        if (_context.TryPopFor<TableSourceContext>(out var tableSource))
        {
            if (_context.TryPeakFor<MergeStatementContext>(out var mergeContext))
            {
                // Store the sources in the parent context
                foreach (var value in tableSource.SourceValues)
                {
                    mergeContext.SourceValues.Add(value);
                }

                foreach (var hint in tableSource.SourceHints)
                {
                    mergeContext.SourceHints.Add(hint);
                }
            }
        }

        base.ExitTable_sources(context);
    }

    public override void ExitTable_source_item(TSqlParser.Table_source_itemContext context)
    {
        if (_context.TryPeakFor<TableSourceContext>(out var tableSource))
        {
            // This is just how we count source items
            tableSource.SourceIndex++;
        }

        base.ExitTable_source_item(context);
    }

    public override void EnterTable_value_constructor(TSqlParser.Table_value_constructorContext context)
    {
        // Only the first source is interpreted
        if (_context.TryPeakFor<TableSourceContext>(out var tableSource) && tableSource.SourceIndex == 0)
        {
            var expressionListCtxArray = context.expression_list();
            var rowCount = 0;

            // Loop over rows
            while (rowCount < expressionListCtxArray.Length)
            {
                var expressionListCtx = expressionListCtxArray[rowCount];

                var columnCount = 0;
                var valuesCtxArray = expressionListCtx.expression();

                // Loop over all given columns in a row
                for (var i = 0; i < valuesCtxArray.Length; i++)
                {
                    var valueCtx = valuesCtxArray[i];

                    // Store value from row
                    tableSource.SourceValues.Add(new WriteColumnValue(valueCtx.GetTextWithIgnoredChannels(),
                        rowCount,
                        columnCount));

                    columnCount++;
                }

                rowCount++;
            }
        }

        // Enter deeper into the parse tree
        base.EnterTable_value_constructor(context);
    }

    public override void EnterWith_table_hints(TSqlParser.With_table_hintsContext context)
    {
        if (_context.TryPeakFor<TableSourceContext>(out var tableSource) && tableSource.SourceIndex == 0)
        {
            var rowCount = 0;
            var tableHintCtxArray = context.table_hint();
            // Loop over rows
            while (rowCount < tableHintCtxArray.Length)
            {
                // Retrieve current row
                var tableHintCtx = tableHintCtxArray[rowCount];

                // Check if the WITH <statement> is valid (should only contain one identifier)
                string columnHintName = null;
                if (tableHintCtx.ID().Length == 1)
                {
                    columnHintName = TSqlNormalizationHelper.GetIdText(tableHintCtx.ID(0));
                }

                if (columnHintName != null)
                {
                    // Store hints even though the dataflow may not end up supporting those hints
                    tableSource.SourceHints.Add(new WriteColumnReference(columnHintName,
                        rowCount,
                        tableSource.TargetTableName,
                        tableSource.TargetTableSchema));
                }

                rowCount++;
            }
        }

        // Enter deeper into the parse tree
        base.EnterWith_table_hints(context);
    }

    public override void EnterColumn_alias_list(TSqlParser.Column_alias_listContext context)
    {
        if (_context.TryPeakFor<TableSourceContext>(out var tableSource) && tableSource.SourceIndex == 0)
        {
            var rowCount = 0;
            var columnAliasCtxArray = context.column_alias();
            // Loop over rows
            while (rowCount < columnAliasCtxArray.Length)
            {
                // Retrieve current row
                var columnIdentifierCtx = columnAliasCtxArray[rowCount].id();
                var columnAliasName = TSqlNormalizationHelper.GetIdText(columnIdentifierCtx);

                if (columnAliasName != null)
                {
                    // We only access a single source, so we use singular source index item
                    tableSource.SourceHints.Add(new WriteColumnReference(columnAliasName,
                        rowCount,
                        tableSource.TargetTableName,
                        tableSource.TargetTableSchema));
                }

                rowCount++;
            }
        }

        // Enter deeper into the parse tree
        base.EnterColumn_alias_list(context);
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

    public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs() => _constructs;

    private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
    private readonly Stack<object> _context = new();
}
