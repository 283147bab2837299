/*
 * Walks a T-SQL parse tree and, for each UPDATE statement whose target table name resolves,
 * records which columns it assigns and the expression text assigned to each, as a write construct.
 * Entering an UPDATE resets the column counter and pushes a per-statement context onto a stack.
 * Each SET element adds to the top context. Exiting pops that context and emits the construct, and
 * ResolveConstructs returns all emitted constructs once the walk is done.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Misc;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects.TSql
{
    public class UpdateStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
    {
        /// <summary>
        /// Collects the column writes of one UPDATE statement while its SET elements are visited.
        /// </summary>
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
        /// <summary>
        /// Finished constructs, kept in the order their UPDATE statements exited.
        /// </summary>
        private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
        private readonly Stack<UpdateStatementContext> _context = new Stack<UpdateStatementContext>();

        /// <summary>
        /// Zero-based position of the current SET element within the UPDATE, counting every
        /// element, including skipped variable assignments.
        /// </summary>
        private int _columnIndex;

        public override void EnterUpdate_statement(TSqlParser.Update_statementContext context)
        {
            // Reset here so the first SET element of each statement gets index 0.
            _columnIndex = 0;
            if (context?.ddl_object()?.full_table_name() is { } full_table_name)
            {
                string tableName = null, tableSchema = null;
                {
                    tableName = TSqlNormalizationHelper.GetIdText(full_table_name.table);
                    tableSchema = TSqlNormalizationHelper.GetIdText(full_table_name.schema);
                }
                // No context is pushed when the table name is missing, while a missing schema is
                // kept as null.
                if (full_table_name is not null && tableName is not null)
                {
                    _context.Push(new UpdateStatementContext(tableName, tableSchema));
                }
            }
            base.EnterUpdate_statement(context);
        }

        public override void ExitUpdate_statement(TSqlParser.Update_statementContext context)
        {
            // With an empty stack nothing is emitted.
            if (_context.TryPop(out var ensure_popped_context))
            {
                // The sets are copied into lists so the construct gets collections of its own.
                List<WriteColumnReference> columnReferences = ensure_popped_context.Columns.ToList();
                List<WriteColumnValue> writeValues = ensure_popped_context.Values.ToList();
                _constructs.Add(new WriteStatementConstruct(columnReferences, writeValues));
            }
            base.EnterUpdate_statement(context);
        }

        public override void EnterUpdate_elem(TSqlParser.Update_elemContext context)
        {
            // Elements assigning a local variable are not column writes and are skipped, but they
            // still advance the index below.
            if (context.LOCAL_ID() is null)
            {
                if (_context.TryPeek(out var updateStatementContext))
                {
                    string columnName = TSqlNormalizationHelper.GetIdText(context.full_column_name()?.column_name);
                    string columnValue = context.expression()?.GetTextWithIgnoredChannels();
                    // An element lacking either the column name or the expression text is ignored,
                    // though it is still counted.
                    if (columnName is not null && columnValue is not null)
                    {
                        updateStatementContext.Columns.Add(
                            new WriteColumnReference(
                                columnName,
                                _columnIndex,
                                updateStatementContext.TableName,
                                updateStatementContext.TableSchema));
                        // The value carries the same index as its column so the two can be
                        // matched. For example, in SET a = 1, @v = 2, b = 3, column b and value 3
                        // both get index 2.
                        updateStatementContext.Values.Add(
                            new WriteColumnValue(
                                columnValue,
                                0,
                                _columnIndex));
                    }
                }
            }
            _columnIndex++;
            base.EnterUpdate_elem(context);
        }

        /// <summary>
        /// Returns the live collection, so call it after the tree walk has finished.
        /// </summary>
        public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs() => _constructs;
    }
}
