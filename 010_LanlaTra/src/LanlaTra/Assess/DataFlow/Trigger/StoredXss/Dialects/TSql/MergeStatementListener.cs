/*
 * Walks a T-SQL parse tree and turns each MERGE statement into a WriteStatementConstruct that
 * pairs the target table's column references with the literal expressions written into it. A stack
 * of context objects carries state between callbacks. Entering the MERGE pushes a statement
 * context for the target table. Entering its table sources pushes a source context that gathers
 * VALUES expressions, table hints and column aliases. On exit, the source data is folded into the
 * statement context, and that context becomes a construct.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Misc;
using LanlaTra.Antlr;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;
using Telrario.Antlr.Grammars.TSql;
using static Telrario.Antlr.Grammars.TSql.TSqlParser;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public class MergeStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
    {
        /// <summary>
        /// Gets one construct per MERGE whose statement context is popped on exit;
        /// ResolveConstructs hands it out and nothing here clears it.
        /// </summary>
        private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
        /// <summary>
        /// Holds MergeStatementContext and TableSourceContext objects, pushed on enter and popped
        /// on exit, so each enter/exit pair must stay balanced for the lookups to find the right
        /// entry.
        /// </summary>
        private readonly Stack<object> _context = new();

        public override void EnterMerge_statement([NotNull] Merge_statementContext context)
        {
            var target = context.ddl_object().full_table_name();

            var targetTable = target?.table.GetIdText();
            var targetSchema = target?.schema.GetIdText();
            // With no target table name nothing is pushed, so the source callbacks find no
            // statement context and ExitMerge_statement builds no construct from this statement.
            if (targetTable != null)
            {
                _context.Push(new MergeStatementContext(targetTable, targetSchema));
            }

            base.EnterMerge_statement(context);
        }

        public override void ExitMerge_statement([NotNull] Merge_statementContext context)
        {
            if (_context.TryPopFor(out MergeStatementContext statementContext))
            {
                // Copies the sets into lists so the construct gets its own snapshot, separate from
                // the context that is then dropped.
                var sourceHints = statementContext.SourceHints.ToList();
                var sourceValues = statementContext.SourceValues.ToList();
                _constructs.Add(new WriteStatementConstruct(sourceHints, sourceValues));
            }

            base.ExitMerge_statement(context);
        }

        public override void EnterTable_sources([NotNull] Table_sourcesContext context)
        {
            // A source context is opened only inside a MERGE, and it copies the target names so
            // the references built later point at the target table.
            if (_context.TryPeakFor(out MergeStatementContext mergeContext))
            {
                _context.Push(new TableSourceContext(mergeContext.TargetTableName, mergeContext.TargetTableSchema));
            }

            base.EnterTable_sources(context);
        }

        public override void ExitTable_sources([NotNull] Table_sourcesContext context)
        {
            if (_context.TryPopFor(out TableSourceContext sourceContext))
            {
                // After popping the source context, the enclosing statement context receives
                // everything the source collected.
                if (_context.TryPeakFor(out MergeStatementContext mergeContext))
                {
                    foreach (var value in sourceContext.SourceValues)
                    {
                        mergeContext.SourceValues.Add(value);
                    }

                    foreach (var column in sourceContext.SourceHints)
                    {
                        mergeContext.SourceHints.Add(column);
                    }
                }
            }

            base.ExitTable_sources(context);
        }

        public override void ExitTable_source_item([NotNull] Table_source_itemContext context)
        {
            if (_context.TryPeakFor(out TableSourceContext sourceContext))
            {
                // Counts finished source items, so the value, hint and alias handlers below, which
                // act only at index 0, read just the first item of the source list.
                sourceContext.SourceIndex++;
            }

            base.ExitTable_source_item(context);
        }

        public override void EnterTable_value_constructor([NotNull] Table_value_constructorContext context)
        {
            if (_context.TryPeakFor(out TableSourceContext sourceContext))
            {
                var index = sourceContext.SourceIndex;
                if (index == 0)
                {
                    // Each row becomes valueIndex and each expression its position in the row:
                    // VALUES (1,'a'),(2,'b') gives ("1",0,0), ("'a'",0,1), ("2",1,0) and
                    // ("'b'",1,1).
                    for (var valueIndex = 0; valueIndex < context.expression_list().Length; valueIndex++)
                    {
                        var expressionList = context.expression_list()[valueIndex];
                        var expressions = expressionList.expression();
                        for (var expressionListIndex = 0;
                             expressionListIndex < expressions.Length;
                             expressionListIndex++)
                        {
                            var expression = expressions[expressionListIndex];
                            // The text is taken with tokens from ignored channels included, so
                            // comments and whitespace inside the expression can be part of it.
                            sourceContext.SourceValues.Add(
                                new WriteColumnValue(expression.GetTextWithIgnoredChannels(), valueIndex, expressionListIndex));
                        }
                    }
                }
            }

            base.EnterTable_value_constructor(context);
        }

        public override void EnterWith_table_hints([NotNull] With_table_hintsContext context)
        {
            if (_context.TryPeakFor(out TableSourceContext sourceContext))
            {
                var index = sourceContext.SourceIndex;
                if (index == 0)
                {
                    for (var hintIndex = 0; hintIndex < context.table_hint().Length; hintIndex++)
                    {
                        var hintItem = context.table_hint()[hintIndex];
                        string tableName = null;
                        // Only hints made of exactly one identifier count as column names; the
                        // others are skipped, but hintIndex still advances, so each reference
                        // keeps its position in the full hint list.
                        if (hintItem.ID().Length == 1)
                        {
                            tableName = hintItem.ID(0).GetIdText();
                        }

                        if (tableName == null)
                        {
                            continue;
                        }

                        sourceContext.SourceHints.Add(new WriteColumnReference(tableName, hintIndex,
                            sourceContext.TargetTableName, sourceContext.TargetTableSchema));
                    }
                }
            }

            base.EnterWith_table_hints(context);
        }

        public override void EnterColumn_alias_list([NotNull] Column_alias_listContext context)
        {
            if (_context.TryPeakFor(out TableSourceContext sourceContext))
            {
                var index = sourceContext.SourceIndex;
                if (index == 0)
                {
                    // Aliases map to positions, so in AS s(Id, Name) Id refers to column 0 and
                    // Name to column 1, matching the column index of the VALUES expressions.
                    for (var hintIndex = 0; hintIndex < context.column_alias().Length; hintIndex++)
                    {
                        var hintAlias = context.column_alias()[hintIndex];
                        var hintName = hintAlias.id().GetIdText();
                        // An alias whose identifier text comes back null is skipped, but the index
                        // still advances past it.
                        if (hintName != null)
                        {
                            sourceContext.SourceHints.Add(new WriteColumnReference(hintName, hintIndex,
                                sourceContext.TargetTableName, sourceContext.TargetTableSchema));
                        }
                    }
                }
            }

            base.EnterColumn_alias_list(context);
        }

        public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
        {
            // Returns the live collection, not a copy, so constructs added after this call also
            // show up to the caller.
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
