/*
 * Parse-tree listener that walks T-SQL UPDATE statements and records, for each one, the SET target
 * columns with their assigned expressions as a WriteStatementConstruct. Entering an update resets
 * the position counter and pushes a context for the target table. Each SET element adds a column
 * and a value at the current position. Exiting pops the context and stores the construct, which
 * ResolveConstructs returns together with those from every other walked statement.
 */
using System.Collections.Generic;
using System.Linq;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Antlr;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public class UpdateStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
    {
        private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
        private readonly Stack<UpdateStatementContext> _context = new();
        /// <summary>
        /// Position of the current SET element, shared by all statements and reset on entering each
        /// update.
        /// </summary>
        private int _columnIndex = 0;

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

        public override void EnterUpdate_statement(TSqlParser.Update_statementContext context)
        {
            _columnIndex = 0;
            TSqlParser.Full_table_nameContext table = context.ddl_object()?.full_table_name();
            var tableName = TSqlNormalizationHelper.GetIdText(table?.table);
            var tableSchema = TSqlNormalizationHelper.GetIdText(table?.schema);
            if (tableName != null)
            {
                _context.Push(new UpdateStatementContext(tableName, tableSchema));
            }
            base.EnterUpdate_statement(context);
        }

        public override void ExitUpdate_statement(TSqlParser.Update_statementContext context)
        {
            if (_context.TryPop(out UpdateStatementContext localContext))
            {
                var columns = localContext.Columns.ToList();
                var values = localContext.Values.ToList();
                _constructs.Add(new WriteStatementConstruct(columns, values));
            }
            base.EnterUpdate_statement(context);
        }

        public override void EnterUpdate_elem(TSqlParser.Update_elemContext context)
        {
            if (context.LOCAL_ID() is null && _context.TryPeak(out var localContext))
            {
                var columnName = TSqlNormalizationHelper.GetIdText(context.full_column_name()?.column_name);
                var expression = context.expression()?.GetTextWithIgnoredChannels();
                if(columnName != null && expression != null)
                {
                    localContext.Columns.Add(new WriteColumnReference(columnName, _columnIndex, localContext.TableName, localContext.TableSchema));
                    // An UPDATE writes a single logical row, so every value gets row index 0.
                    localContext.Values.Add(new WriteColumnValue(expression, 0, _columnIndex));
                }
            }
            // Counts every SET element, recorded or skipped, so in SET @x = 1, Name = 'a' the Name
            // column and its value sit at position 1.
            _columnIndex++;
            base.EnterUpdate_elem(context);
        }

        public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
        {
            return _constructs;
        }
    }
}
