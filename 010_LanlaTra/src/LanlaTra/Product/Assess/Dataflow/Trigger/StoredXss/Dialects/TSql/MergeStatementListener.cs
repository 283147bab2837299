/*
 * Turns MERGE statements in a T-SQL parse tree into write constructs, using a stack of context
 * objects that follows the listener's enter and exit calls. Entering a MERGE pushes a context for
 * its target table, and each table_sources block inside it pushes a child context. The child
 * collects VALUES expressions, table hints and column aliases from its first source item only, and
 * on exit hands them to the MERGE context. When the MERGE exits, its context becomes one
 * WriteStatementConstruct, and ResolveConstructs returns everything collected across the walk.
 */
using System.Collections.Generic;
using System.Linq;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects.TSql
{
    /// <summary>
    /// Listener implementation for the query:
    /// https://en.wikibooks.org/wiki/Structured_Query_Language/MERGE_statement
    /// https://docs.microsoft.com/en-us/sql/t-sql/statements/merge-transact-sql?view=sql-server-ver15
    /// https://github.com/antlr/grammars-v4/blob/master/tsql/Language/TSql/TSqlParser.cs
    /// </summary>
    public class MergeStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
    {
        /// <summary>
        /// Grows with every MERGE walked and is never cleared, so a reused listener keeps earlier
        /// statements' constructs.
        /// </summary>
        private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
        /// <summary>
        /// Holds both private context types at once, which is why it is typed as object and read
        /// through the typed TryPopFor and TryPeakFor helpers.
        /// </summary>
        private readonly Stack<object> _context = new Stack<object>();

        public override void EnterMerge_statement(TSqlParser.Merge_statementContext context)
        {
            // this will not error because MERGE statements mandate the INSERT:
            // https://docs.microsoft.com/en-us/sql/t-sql/statements/merge-transact-sql?view=sql-server-ver15#examples
            var idContext = context.ddl_object().full_table_name();
            var targetTableName = idContext?.table.GetIdText();
            var targetTableSchema = idContext?.schema.GetIdText();
            // With no table name nothing is pushed, so none of the later handlers find a
            // MergeStatementContext and the statement adds no construct.
            if (targetTableName != null)
            {
                _context.Push(new MergeStatementContext(targetTableName, targetTableSchema));
            }

            base.EnterMerge_statement(context);
        }

        public override void ExitMerge_statement(TSqlParser.Merge_statementContext context)
        {
            if (_context.TryPopFor(out MergeStatementContext ctx))
            {
                // Copies out of the hash sets, so the list order follows set enumeration, not
                // source order.
                var sourceHints = ctx.SourceHints.ToList();
                var sourceValues = ctx.SourceValues.ToList();
                _constructs.Add(new WriteStatementConstruct(sourceHints, sourceValues));
            }

            base.ExitMerge_statement(context);
        }

        public override void EnterTable_sources(TSqlParser.Table_sourcesContext context)
        {
            if (_context.TryPeakFor(out MergeStatementContext s))
            {
                // The child carries the MERGE target's name and schema so that hint and alias
                // references point at the target table.
                _context.Push(new TableSourceContext(s.TargetTableName, s.TargetTableSchema));
            }

            base.EnterTable_sources(context);
        }

        public override void ExitTable_sources(TSqlParser.Table_sourcesContext context)
        {
            // Folds the child's collected values and hints into the enclosing MERGE context once
            // the table_sources block ends.
            if (_context.TryPopFor(out TableSourceContext t) && _context.TryPeakFor(out MergeStatementContext s))
            {
                foreach (var value in t.SourceValues)
                {
                    s.SourceValues.Add(value);
                }

                foreach (var hint in t.SourceHints)
                {
                    s.SourceHints.Add(hint);
                }
            }

            base.ExitTable_sources(context);
        }

        public override void ExitTable_source_item(TSqlParser.Table_source_itemContext context)
        {
            if (_context.TryPeakFor(out TableSourceContext t))
            {
                // Counts finished source items, so the index is 0 only while the first item is
                // being walked; VALUES, hints and aliases in any later item are ignored.
                t.SourceIndex++;
            }

            base.ExitTable_source_item(context);
        }

        public override void EnterTable_value_constructor(TSqlParser.Table_value_constructorContext context)
        {
            if (_context.TryPeakFor(out TableSourceContext t) && t.SourceIndex == 0)
            {
                var expressionLists = context.expression_list();
                var rowCount = 0;

                // Positions come from the loop counters. For VALUES ('a','b'),('c','d') the values
                // are a at (0,0), b at (0,1), c at (1,0) and d at (1,1).
                for (var i = 0; i < expressionLists.Length; i++)
                {
                    var expressionList = expressionLists[i];
                    var expressions = expressionList.expression();
                    var columnCount = 0;

                    for (var j = 0; j < expressions.Length; j++)
                    {
                        var expression = expressions[j];
                        t.SourceValues.Add(new WriteColumnValue(expression.GetTextWithIgnoredChannels(), rowCount, columnCount));
                        columnCount++;
                    }

                    rowCount++;
                }
            }

            base.EnterTable_value_constructor(context);
        }

        public override void EnterWith_table_hints(TSqlParser.With_table_hintsContext context)
        {
            if (_context.TryPeakFor(out TableSourceContext t) && t.SourceIndex == 0)
            {
                var totalHints = context.table_hint();
                for (var i = 0; i < totalHints.Length; i++)
                {
                    var hint = totalHints[i];
                    string columnName = null;

                    // only hints made of a single identifier name a column
                    if (hint.ID().Length == 1)
                    {
                        columnName = hint.ID(0).GetIdText();
                    }

                    if (columnName != null)
                    {
                        // The position i counts every hint in the list, including skipped ones.
                        // For WITH (NOLOCK, x.y, col) the entry col is stored at position 2, so
                        // positions can have gaps.
                        t.SourceHints.Add(new WriteColumnReference(columnName, i, t.TargetTableName, t.TargetTableSchema));
                    }
                }
            }

            base.EnterWith_table_hints(context);
        }

        public override void EnterColumn_alias_list(TSqlParser.Column_alias_listContext context)
        {
            if (_context.TryPeakFor(out TableSourceContext t) && t.SourceIndex == 0)
            {
                var aliases = context.column_alias();
                for (var i = 0; i < aliases.Length; i++)
                {
                    var alias = aliases[i];
                    var aliasName = alias.id().GetIdText();

                    if (aliasName != null)
                    {
                        // The alias index is the column position that lines up with a VALUES
                        // column index, and it still advances past aliases whose name is null.
                        t.SourceHints.Add(new WriteColumnReference(aliasName, i, t.TargetTableName, t.TargetTableSchema));
                    }
                }
            }

            base.EnterColumn_alias_list(context);
        }

        public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
        {
            // Returns the live internal collection rather than a copy.
            return _constructs;
        }

        /// <summary>
        /// Accumulator for one MERGE, filled only through TableSourceContext when each
        /// table_sources block exits.
        /// </summary>
        private class MergeStatementContext
        {
            public string TargetTableName { get; }
            public string TargetTableSchema { get; }
            public ICollection<WriteColumnReference> SourceHints { get; } = new HashSet<WriteColumnReference>();
            public ICollection<WriteColumnValue> SourceValues { get; } = new HashSet<WriteColumnValue>();

            public MergeStatementContext(string targetTableName, string targetTableSchema)
            {
                TargetTableName = targetTableName;
                TargetTableSchema = targetTableSchema;
            }
        }

        /// <summary>
        /// Accumulator for one table_sources block. SourceIndex gates collection to the first
        /// source item.
        /// </summary>
        private class TableSourceContext
        {
            public string TargetTableName { get; }
            public string TargetTableSchema { get; }
            public int SourceIndex { get; set; }
            public ICollection<WriteColumnReference> SourceHints { get; } = new HashSet<WriteColumnReference>();
            public ICollection<WriteColumnValue> SourceValues { get; } = new HashSet<WriteColumnValue>();

            public TableSourceContext(string targetTableName, string targetTableSchema)
            {
                TargetTableName = targetTableName;
                TargetTableSchema = targetTableSchema;
            }
        }
    }
}
