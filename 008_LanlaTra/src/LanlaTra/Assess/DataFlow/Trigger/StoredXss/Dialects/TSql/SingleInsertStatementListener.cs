/*
 * Collects INSERT statements from a T-SQL parse tree as write constructs for the stored XSS
 * analysis. Entering an INSERT pushes a context for the target table. The column-name and VALUES
 * callbacks fill the context on top of the stack, and leaving the INSERT pops it into a
 * WriteStatementConstruct. ResolveConstructs returns what the walk gathered.
 */
using System.Collections.Generic;
using System.Linq;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Antlr;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public class SingleInsertStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
    {
        private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
        /// <summary>
        /// Stack of INSERT statements being walked; the top entry is the one that column and value
        /// callbacks write into.
        /// </summary>
        private readonly Stack<InsertStatementContext> _context = new Stack<InsertStatementContext>();
        /// <summary>
        /// Position counter for the column-name list being walked, one entry per open list.
        /// </summary>
        private readonly Stack<int> _columnIndexStack = new Stack<int>();

        public override void EnterInsert_statement(TSqlParser.Insert_statementContext context)
        {
            var fullTableName = context.ddl_object()?.full_table_name();
            var tableName = fullTableName?.table.GetIdText();
            var tableSchema = fullTableName?.schema?.GetIdText();

            // An INSERT whose target has no resolvable table name gets no context, so its columns
            // and values are not collected and no construct is produced for it.
            if (tableName != null)
            {
                _context.Push(new InsertStatementContext(tableName, tableSchema));
            }

            base.EnterInsert_statement(context);
        }

        public override void ExitInsert_statement(TSqlParser.Insert_statementContext context)
        {
            if (_context.TryPop(out var element))
            {
                var values = element.Values.ToList();
                var columns = element.Columns.ToList();
                _constructs.Add(new WriteStatementConstruct(columns, values));
            }

            base.ExitInsert_statement(context);
        }

        public override void EnterInsert_column_name_list(TSqlParser.Insert_column_name_listContext context)
        {
            // Starts the position counter at zero; each column id then reads and advances it.
            _columnIndexStack.Push(0);
            base.EnterInsert_column_name_list(context);
        }

        public override void ExitInsert_column_name_list(TSqlParser.Insert_column_name_listContext context)
        {
            if (_columnIndexStack.Any())
            {
                _columnIndexStack.Pop();
            }

            base.ExitInsert_column_name_list(context);
        }

        public override void EnterInsert_column_id(TSqlParser.Insert_column_idContext context)
        {
            // Popping and re-pushing advances the counter, so for (a, b, c) the columns get
            // indexes 0, 1 and 2. It advances even when a name cannot be read, which keeps later
            // positions aligned.
            if (_columnIndexStack.TryPop(out var index))
            {
                if (_context.TryPeak(out var element))
                {
                    // The last id part is the column name itself; GetIdText returns null when
                    // there is none, and that column is skipped.
                    var columnName = context.id().LastOrDefault().GetIdText();
                    if (columnName != null)
                    {
                        element.Columns.Add(new WriteColumnReference(columnName, index, element.TableName, element.TableSchema));
                    }
                }
                _columnIndexStack.Push(index + 1);
            }
            base.EnterInsert_column_id(context);
        }

        public override void EnterTable_value_constructor(TSqlParser.Table_value_constructorContext context)
        {
            if (_context.TryPeak(out var element))
            {
                var expressionLists = context.expression_list();

                var row = 0;

                for (var i = 0; i < expressionLists.Length; ++i)
                {
                    var expressionList = expressionLists[i];

                    for (var j = 0; j < expressionList.expression().Length; ++j)
                    {
                        var expression = expressionList.expression()[j];
                        // For VALUES (1, 2), (3, 4) this adds (row 0, col 0), (row 0, col 1), (row
                        // 1, col 0) and (row 1, col 1), each holding its source text with
                        // ignored-channel tokens included.
                        element.Values.Add(new WriteColumnValue(expression.GetTextWithIgnoredChannels(), row, j));
                    }
                    ++row;
                }
            }
            base.EnterTable_value_constructor(context);
        }

        public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
        {
            return _constructs;
        }

        private class InsertStatementContext
        {
            public string TableName { get; }
            public string TableSchema { get; }

            public ICollection<WriteColumnReference> Columns { get; } = new HashSet<WriteColumnReference>();

            public ICollection<WriteColumnValue> Values { get; } = new HashSet<WriteColumnValue>();

            public InsertStatementContext(string tableName, string tableSchema)
            {
                TableName = tableName;
                TableSchema = tableSchema;
            }
        }
    }

}
