/*
 * Collects the columns and values that T-SQL MERGE statements write, so that stored XSS analysis
 * can trace them. The parse-tree walk calls the enter and exit handlers. A shared stack holds a
 * per-merge context, with a per-source context nested above it. Row values from a VALUES
 * constructor, column aliases and single-identifier table hints are gathered only from the first
 * table source. On exit they are folded into the merge context, which becomes one
 * WriteStatementConstruct.
 */
using System.Collections.Generic;
using System.Linq;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Antlr;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.Common;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql;

public class MergeStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
{
    /// <summary>
    /// Gets one WriteStatementConstruct for each exited merge statement whose merge context was
    /// found. ResolveConstructs exposes this collection.
    /// </summary>
    private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
    /// <summary>
    /// Holds the merge and table-source contexts as the walk nests. Each enter handler's push is
    /// undone by the matching exit handler's pop, so the pairs must stay balanced.
    /// </summary>
    private readonly Stack<object> _context = new();

    /// <summary>
    /// Accumulates the hints and values from a merge's sources. It is created only when the target
    /// table name resolves.
    /// </summary>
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
        /// These are hash sets, so entries that compare equal are stored once.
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
        /// <summary>
        /// Counts the table_source_item nodes already exited. Only while it is 0, the first source,
        /// are values, hints and aliases recorded.
        /// </summary>
        public int SourceIndex { get; set; }
        public ICollection<WriteColumnReference> SourceHints { get; } = new HashSet<WriteColumnReference>();
        public ICollection<WriteColumnValue> SourceValues { get; } = new HashSet<WriteColumnValue>();
    }

    public override void EnterMerge_statement(TSqlParser.Merge_statementContext context)
    {
        var tbl = context.ddl_object().full_table_name();
        var tableName = TSqlNormalizationHelper.GetIdText(tbl?.table);
        var tableSchema = TSqlNormalizationHelper.GetIdText(tbl?.schema);
        // With no table name nothing is pushed. The source handlers then find no merge context,
        // and the statement yields no construct.
        if (tableName is not null)
            _context.Push(new MergeStatementContext(tableName, tableSchema));

        base.EnterMerge_statement(context);
    }

    public override void ExitMerge_statement(TSqlParser.Merge_statementContext context)
    {
        // Copies the sets into lists, so the construct does not share them with the popped
        // context.
        if (_context.TryPopFor(out MergeStatementContext? mergeContext))
        {
            var sourceHints = mergeContext.SourceHints.ToList();
            var sourceValues = mergeContext.SourceValues.ToList();
            _constructs.Add(new WriteStatementConstruct(sourceHints, sourceValues));
        }

        base.ExitMerge_statement(context);
    }

    public override void EnterTable_sources(TSqlParser.Table_sourcesContext context)
    {
        if (_context.TryPeakFor(out MergeStatementContext? mergeContext))
            _context.Push(new TableSourceContext(mergeContext.TargetTableName, mergeContext.TargetTableSchema));

        base.EnterTable_sources(context);
    }

    public override void ExitTable_sources(TSqlParser.Table_sourcesContext context)
    {
        // Pops the finished source context, then adds its entries to the enclosing merge context
        // when TryPeakFor finds one.
        if (_context.TryPopFor(out TableSourceContext? tableSourceContext) &&
            _context.TryPeakFor(out MergeStatementContext? mergeContext))
        {
            foreach (var sourceValue in tableSourceContext.SourceValues)
                mergeContext.SourceValues.Add(sourceValue);

            foreach (var sourceHint in tableSourceContext.SourceHints)
                mergeContext.SourceHints.Add(sourceHint);
        }

        base.ExitTable_sources(context);
    }

    public override void ExitTable_source_item(TSqlParser.Table_source_itemContext context)
    {
        if (_context.TryPeakFor(out TableSourceContext? tableSourceContext))
            tableSourceContext.SourceIndex++;

        base.ExitTable_source_item(context);
    }

    public override void EnterTable_value_constructor(TSqlParser.Table_value_constructorContext context)
    {
        if (_context.TryPeakFor(out TableSourceContext? tableSourceContext) &&
            tableSourceContext.SourceIndex == 0)
        {
            var expressionListContexts = context.expression_list();
            // Each expression list is one row. For example, VALUES ('a', 1), ('b', 2) yields
            // ('a',0,0), (1,0,1), ('b',1,0) and (2,1,1) as (text, row, column).
            for (var rowIdx = 0; rowIdx < expressionListContexts.Length; rowIdx++)
            {
                var expressionListContext = expressionListContexts[rowIdx];
                var colIdx = 0;
                var expressionContexts = expressionListContext.expression();
                for (var i = 0; i < expressionContexts.Length; i++)
                {
                    var expressionContext = expressionContexts[i];
                    tableSourceContext.SourceValues.Add(
                        new WriteColumnValue(
                            expressionContext.GetTextWithIgnoredChannels(),
                            rowIdx,
                            colIdx));
                    colIdx++;
                }
            }
        }

        base.EnterTable_value_constructor(context);
    }

    public override void EnterWith_table_hints(TSqlParser.With_table_hintsContext context)
    {
        if (_context.TryPeakFor(out TableSourceContext? mergeTableContext) &&
            mergeTableContext.SourceIndex == 0)
        {
            var tableHintContexts = context.table_hint();
            for (var idx = 0; idx < tableHintContexts.Length; idx++)
            {
                var tableHintContext = tableHintContexts[idx];
                // Hints without exactly one ID are skipped, but idx still counts them. Recorded
                // positions therefore follow the full hint list.
                if (tableHintContext.ID().Length != 1)
                    continue;

                var columnName = TSqlNormalizationHelper.GetIdText(tableHintContext.ID(0));
                if (columnName is not null)
                    mergeTableContext.SourceHints.Add(
                        new WriteColumnReference(
                            columnName,
                            idx,
                            mergeTableContext.TargetTableName,
                            mergeTableContext.TargetTableSchema));
            }
        }

        base.EnterWith_table_hints(context);
    }

    public override void EnterColumn_alias_list(TSqlParser.Column_alias_listContext context)
    {
        if (_context.TryPeakFor(out TableSourceContext? tableSourceContext) &&
            tableSourceContext.SourceIndex == 0)
        {
            var columnAliasListContexts = context.column_alias();
            // For AS s(Name, Id) on a merge into dbo.Users, this records Name at 0 and Id at 1,
            // both tied to table Users and schema dbo.
            for (var idx = 0; idx < columnAliasListContexts.Length; idx++)
            {
                var columnAliasListContext = columnAliasListContexts[idx];
                var columnName = TSqlNormalizationHelper.GetIdText(columnAliasListContext.id());
                if (columnName is not null)
                    tableSourceContext.SourceHints.Add(
                        new WriteColumnReference(
                            columnName,
                            idx,
                            tableSourceContext.TargetTableName,
                            tableSourceContext.TargetTableSchema));
            }
        }

        base.EnterColumn_alias_list(context);
    }

    /// <summary>
    /// Returns the live collection, which keeps growing if the walk continues.
    /// </summary>
    public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs() => _constructs;
}
