/*
 * Collects, for each T-SQL INSERT whose target is a named table, the columns it lists and the
 * value expressions of its VALUES rows, and turns each such statement into a write construct. The
 * parse-tree walker drives the collection. Entering an insert pushes a per-statement record onto a
 * stack. The column-list and row-constructor callbacks fill the record on top of that stack.
 * Exiting the insert pops the record into the construct list. Column positions are counted on a
 * second stack, with one counter for each open column list, and ResolveConstructs is read once the
 * walk has finished.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Tree;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects.TSql
{
    /// <summary>
    /// Parses SQL text to identify write columns in singe-insert/values SQL statements.
    /// </summary>
    public class SingleInsertStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
    {
        /// <inheritdoc />
        public override void EnterInsert_statement(TSqlParser.Insert_statementContext context)
        {
            // A record is pushed only when the target is written as a full table name; for any
            // other target, this statement gets no record.
            if (context?.ddl_object() is TSqlParser.Ddl_objectContext objectContext &&
                objectContext.full_table_name() is TSqlParser.Full_table_nameContext tableNameContext)
            {
                var tableName = tableNameContext.table.GetIdText();
                // When no schema is written, as in INSERT INTO Users, the schema node is null and
                // GetIdText gives null, so the record carries a null schema.
                var schemaName = tableNameContext.schema.GetIdText();
                if (tableName != null)
                {
                    _context.Push(new InsertStatementContext(tableName, schemaName));
                }
            }

            base.EnterInsert_statement(context);
        }

        /// <inheritdoc />
        public override void ExitInsert_statement(TSqlParser.Insert_statementContext context)
        {
            // The popped record's columns and values are copied into new lists for the construct,
            // and the record itself is dropped.
            if (_context.TryPop(out var insertContext))
            {
                var references = insertContext.Columns.ToList();
                var values = insertContext.Values.ToList();
                _constructs.Add(new WriteStatementConstruct(references, values));
            }

            base.ExitInsert_statement(context);
        }

        /// <inheritdoc />
        public override void EnterInsert_column_name_list(TSqlParser.Insert_column_name_listContext context)
        {
            // Starts a fresh position counter at 0 for this column list; each column id read below
            // takes and advances it.
            _columnIndexStack.Push(0);
            base.EnterInsert_column_name_list(context);
        }

        /// <inheritdoc />
        public override void ExitInsert_column_name_list(TSqlParser.Insert_column_name_listContext context)
        {
            // Guarded because Pop on an empty Stack throws.
            if (_columnIndexStack.Any())
            {
                _columnIndexStack.Pop();
            }

            base.ExitInsert_column_name_list(context);
        }

        /// <inheritdoc />
        public override void EnterInsert_column_id(TSqlParser.Insert_column_idContext context)
        {
            // The counter is popped, used as this column's position and pushed back incremented,
            // so for (Name, Email) Name gets 0 and Email gets 1; when no column list is open,
            // nothing is recorded.
            if (context != null && _columnIndexStack.TryPop(out var columnIndex))
            {
                if (_context.TryPeek(out var insertContext))
                {
                    if (context.id() is TSqlParser.IdContext[] idContextArray)
                    {
                        if (insertContext != null)
                        {
                            // For a qualified column such as t.Name only the last part, Name, is
                            // kept, with any brackets or quotes removed.
                            var columnName = idContextArray.LastOrDefault().GetIdText();
                            if (columnName != null)
                            {
                                insertContext.Columns.Add(new WriteColumnReference(columnName, columnIndex, insertContext.TableName, insertContext.TableSchema));
                            }
                        }
                    }
                }

                // Advanced even when the column was not recorded, so positions keep matching the
                // order the columns are written in.
                _columnIndexStack.Push(columnIndex + 1);
            }

            base.EnterInsert_column_id(context);
        }

        /// <inheritdoc />
        public override void EnterTable_value_constructor(TSqlParser.Table_value_constructorContext context)
        {
            // Values go to the innermost open insert record; without one, the constructor is
            // ignored.
            if (context != null && _context.TryPeek(out var insertContext))
            {
                if (context.expression_list() is TSqlParser.Expression_listContext[] expressionListContextArray)
                {
                    // Each parenthesised row gets a row index and each expression in it a column
                    // index, both from 0: VALUES ('a','b'),('c','d') gives 'a' at (0,0), 'b' at
                    // (0,1), 'c' at (1,0) and 'd' at (1,1).
                    var rowIndex = 0;
                    for (var rowDefinitionIndex = 0; rowDefinitionIndex < expressionListContextArray.Length; rowDefinitionIndex++)
                    {
                        if (expressionListContextArray[rowDefinitionIndex] is TSqlParser.Expression_listContext expressionListContext)
                        {
                            if (expressionListContext.expression() is TSqlParser.ExpressionContext[] expressionContextArray)
                            {
                                var columnIndex = 0;
                                for (var expressionContextIndex = 0; expressionContextIndex < expressionContextArray.Length; expressionContextIndex++)
                                {
                                    if (expressionContextArray[expressionContextIndex] is TSqlParser.ExpressionContext expressionContext)
                                    {
                                        if (insertContext != null)
                                        {
                                            // The value is kept as the expression's source text,
                                            // not as an evaluated value.
                                            var text = expressionContext.GetTextWithIgnoredChannels();
                                            insertContext.Values.Add(new WriteColumnValue(text, rowIndex, columnIndex));
                                        }

                                        // Counted even when no record is present, keeping later
                                        // positions aligned with the written order.
                                        columnIndex += 1;
                                    }
                                }
                            }

                            rowIndex += 1;
                        }
                    }
                }
            }

            base.EnterTable_value_constructor(context);
        }

        /// <inheritdoc />
        public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
        {
            return _constructs;
        }

        /// <summary>
        /// Finished constructs, one per insert statement whose record was popped, in the order
        /// those statements were exited.
        /// </summary>
        private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
        /// <summary>
        /// Open insert records; the top one is the statement whose column list or VALUES rows are
        /// being walked.
        /// </summary>
        private readonly Stack<InsertStatementContext> _context = new Stack<InsertStatementContext>();
        private readonly Stack<int> _columnIndexStack = new Stack<int>();

        /// <summary>
        /// Per-statement state: the target table and schema, and the columns and values found so
        /// far; both collections are hash sets, so entries that compare equal are kept once.
        /// </summary>
        private class InsertStatementContext
        {
            public InsertStatementContext(string tableName, string tableSchema)
            {
                TableName = tableName;
                TableSchema = tableSchema;
            }

            public string TableName { get; }

            public string TableSchema { get; }

            public ICollection<WriteColumnReference> Columns { get; } = new HashSet<WriteColumnReference>();

            public ICollection<WriteColumnValue> Values { get; } = new HashSet<WriteColumnValue>();
        }
    }
}
