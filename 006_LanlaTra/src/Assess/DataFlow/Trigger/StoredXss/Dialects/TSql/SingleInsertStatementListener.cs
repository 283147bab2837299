/*
 * Parse-tree listener that walks T-SQL INSERT statements and turns each one into a
 * WriteStatementConstruct of target columns and value expressions. Entering an insert pushes a
 * context for the target table. The column list and its column ids then fill that context's
 * Columns, using a counter kept on a stack. The VALUES constructor fills its Values with row and
 * column positions. Exiting the insert pops the context and stores the construct. The callbacks
 * rely on the ANTLR walker's enter/exit order, and ResolveConstructs returns everything gathered
 * across all walked statements.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Misc;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Antlr;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public class SingleInsertStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
    {
        /// <summary>
        /// Finished constructs, in the order their statements were exited.
        /// </summary>
        private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
        /// <summary>
        /// Open insert statements, innermost on top, so nested callbacks write into the statement
        /// that contains them.
        /// </summary>
        private readonly Stack<InsertStatementContext> _context = new();
        /// <summary>
        /// Holds the next column position while a column name list is open; the value on top is
        /// replaced as each column id is seen.
        /// </summary>
        private readonly Stack<int> _columnIndexStack = new();

        /// <summary>
        /// Per-statement accumulator; its HashSets drop records that are equal in every field.
        /// </summary>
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

        /// <summary>
        /// Only a statement whose target resolves to a table name gets a context; without one,
        /// later column and value callbacks find nothing to peek and record nothing.
        /// </summary>
        public override void EnterInsert_statement(TSqlParser.Insert_statementContext context)
        {
            TSqlParser.Full_table_nameContext table = context.ddl_object()?.full_table_name();
            var tableName = TSqlNormalizationHelper.GetIdText(table?.table);
            var tableSchema = TSqlNormalizationHelper.GetIdText(table?.schema);
            if (tableName != null)
            {
                _context.Push(new InsertStatementContext(tableName, tableSchema));
            }
            base.EnterInsert_statement(context);
        }

        public override void ExitInsert_statement(TSqlParser.Insert_statementContext context)
        {
            // An insert without a column list yields a construct with no columns, only values.
            if(_context.TryPop(out InsertStatementContext localContext))
            {
                var values = localContext.Values.ToList();
                var columns = localContext.Columns.ToList();
                _constructs.Add(new WriteStatementConstruct(columns, values));
            }
            base.ExitInsert_statement(context);
        }

        /// <summary>
        /// Starts column numbering at 0 for this list.
        /// </summary>
        public override void EnterInsert_column_name_list(TSqlParser.Insert_column_name_listContext context)
        {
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

        /// <summary>
        /// Pops the current position, records the column at it, and pushes the next one, so (A, B,
        /// C) is numbered 0, 1, 2.
        /// </summary>
        public override void EnterInsert_column_id(TSqlParser.Insert_column_idContext context)
        {
            if(_columnIndexStack.TryPop(out var index))
            {
                if(_context.TryPeak(out var localContext))
                {
                    // For a multi-part column id only the last part is kept, so the column's own
                    // name is used without its qualifiers.
                    var columnName = TSqlNormalizationHelper.GetIdText(context.id().LastOrDefault());
                    if (columnName != null)
                    {
                        localContext.Columns.Add(new WriteColumnReference(columnName, index, localContext.TableName, localContext.TableSchema));
                    }
                }
                // Advances even when no context or name was found, so later columns keep their
                // textual position.
                _columnIndexStack.Push(index + 1);
            }
            base.EnterInsert_column_id(context);
        }

        /// <summary>
        /// Each row of VALUES gets a row index and each expression a column index, so VALUES
        /// (1,'x'),(2,'y') gives (1,0,0), ('x',0,1), (2,1,0), ('y',1,1); values pair with columns
        /// through ColumnIndex.
        /// </summary>
        public override void EnterTable_value_constructor(TSqlParser.Table_value_constructorContext context)
        {
            if (_context.TryPeak(out var localContext))
            {
                var rowIndex = 0;
                foreach (var row in context.expression_list())
                {
                    int columnIndex = 0;
                    foreach (var expression in row.expression())
                    {
                        // The expression's source text is stored as written, not evaluated.
                        localContext.Values.Add(new WriteColumnValue(expression.GetTextWithIgnoredChannels(), rowIndex, columnIndex));
                        columnIndex++;
                    }
                    rowIndex++;
                }
            }
            base.EnterTable_value_constructor(context);
        }

        /// <summary>
        /// Returns the live collection, so it reflects every statement walked so far.
        /// </summary>
        public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
        {
            return _constructs;
        }
    }
}
