/*
 * Collects each T-SQL UPDATE statement's assigned columns and value expression text while the
 * parse tree is walked, and turns each statement into a WriteStatementConstruct. Entering a
 * statement pushes a context with its table name and schema, but only when the target is a full
 * table name whose table id resolves. Update elements then add to the context on top of the stack,
 * and exiting the statement pops it and emits the construct. Call ResolveConstructs after the
 * walk, since constructs appear only on exit.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Tree;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public class UpdateStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
    {
        /// <summary>
        /// One construct per UPDATE whose target resolved, kept in the order the statements exit.
        /// </summary>
        private readonly ICollection<IStoredXssSqlConstruct> _constructs
            = new LinkedList<IStoredXssSqlConstruct>();

        /// <summary>
        /// Update elements attach to the context on top, i.e. the innermost statement that pushed
        /// one.
        /// </summary>
        private readonly Stack<UpdateStatementContext> _context
            = new Stack<UpdateStatementContext>();

        private int _columnIndex = 0;

        public override void EnterUpdate_statement(TSqlParser.Update_statementContext context)
        {
            string tableName = default, tableSchema = default;
            _columnIndex = 0;

            var fullTableName = context?.ddl_object()?.full_table_name();
            // Schema may stay null; only a missing table name or table id stops the push.
            var shouldBail = fullTableName is null;

            if (!shouldBail)
            {
                tableName = TSqlNormalizationHelper.GetIdText(fullTableName.table);
                tableSchema = TSqlNormalizationHelper.GetIdText(fullTableName.schema);

                shouldBail = tableName is null;
            }

            if (!shouldBail)
            {
                _context.Push(new UpdateStatementContext(tableName, tableSchema));
            }

            base.EnterUpdate_statement(context);
        }

        public override void ExitUpdate_statement(TSqlParser.Update_statementContext context)
        {
            if (_context.TryPop(out var currentContext))
            {
                // Copies the collected sets into lists for the construct.
                var readColumns = currentContext.Columns.ToList();
                var readValues = currentContext.Values.ToList();
                
                _constructs.Add(new WriteStatementConstruct(readColumns, readValues));
            }

            base.EnterUpdate_statement(context);
        }

        public override void EnterUpdate_elem(TSqlParser.Update_elemContext context)
        {
            // Assignments to a local variable are not column writes, but still advance the index
            // below.
            if (context.LOCAL_ID() is null)
            {
                if (_context.TryPeek(out var currentContext))
                {
                    var columnName = TSqlNormalizationHelper.GetIdText(context.full_column_name()?.column_name);
                    var columnValue = context.expression()?.GetTextWithIgnoredChannels();

                    if (columnName is not null && columnValue is not null)
                    {
                        var columnReference = new WriteColumnReference(columnName, _columnIndex, currentContext.TableName, currentContext.TableSchema);
                        // Column and value share _columnIndex, which pairs them up.
                        var columnValueReference = new WriteColumnValue(columnValue, 0, _columnIndex);

                        currentContext.Columns.Add(columnReference);
                        currentContext.Values.Add(columnValueReference);
                    }
                }
            }

            _columnIndex++;
            base.EnterUpdate_elem(context);
        }

        public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
        {
            return _constructs;
        }

        private class UpdateStatementContext
        {
            public ICollection<WriteColumnReference> Columns { get; } = new HashSet<WriteColumnReference>();

            public ICollection<WriteColumnValue> Values { get; } = new HashSet<WriteColumnValue>();

            public string TableName { get; }

            public string TableSchema { get; }

            public UpdateStatementContext(string tableName, string tableSchema)
            {
                TableName = tableName;
                TableSchema = tableSchema;
            }
        }
    }
}
