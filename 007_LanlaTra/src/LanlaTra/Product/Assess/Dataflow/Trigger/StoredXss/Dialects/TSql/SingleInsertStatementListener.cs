/*
 * Collects the INSERT statements of a T-SQL parse tree as write constructs for stored XSS
 * analysis. Entering an INSERT pushes a context holding the target table. The column list and
 * VALUES callbacks that fire inside it attach named column positions and value expressions to that
 * context. Exiting the statement pops the context and turns it into a WriteStatementConstruct.
 * ResolveConstructs hands back everything gathered during the walk.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Constructs;
using LanlaTra.Product.Shared.Antlr;
using TSqlParser = Telrario.Antlr.Grammars.TSql.TSqlParser;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public class SingleInsertStatementListener : Antlr.Grammars.TSql.TSqlParserBaseListener, IStoredXssSqlListener
    {
        /// <summary>
        /// A context is pushed only when the target resolves to a full table name with a readable
        /// table id. The schema may still be null when the name has no schema part.
        /// </summary>
        public override void EnterInsert_statement(TSqlParser.Insert_statementContext context)
        {
            var tableSchemaAndNameFound = false;
            var tableName = string.Empty;
            var tableSchema = string.Empty;

            if (context != null)
            {
                var ddlObjectContext = context.ddl_object();

                if (ddlObjectContext != null)
                {
                    var fullTableName = ddlObjectContext.full_table_name();
                    if (fullTableName != null)
                    {
                        tableName = TSqlNormalizationHelper.GetIdText(fullTableName.table);
                        tableSchema = TSqlNormalizationHelper.GetIdText(fullTableName.schema);
                        tableSchemaAndNameFound = tableName != null;
                    }
                }
            }

            if (tableSchemaAndNameFound)
            {
                _context.Push(new InsertStatementContext(tableName, tableSchema));
            }

            base.EnterInsert_statement(context);
        }

        public override void ExitInsert_statement(TSqlParser.Insert_statementContext context)
        {
            // Pops whatever context is on top of the stack, so nested or skipped statements rely
            // on the pushes and pops staying paired.
            if (_context.TryPop(out var insertContext))
            {
                var writeColumnValues = insertContext.Values.ToList();
                var writeColumnReferences = insertContext.Columns.ToList();

                // Columns and values are copied into lists here, so the construct does not share
                // the context's sets.
                _constructs.Add(new WriteStatementConstruct(writeColumnReferences, writeColumnValues));
            }

            base.ExitInsert_statement(context);
        }

        public override void EnterInsert_column_name_list(TSqlParser.Insert_column_name_listContext context)
        {
            // Starts the position counter for this column list at zero. The stack lets a nested
            // list keep its own counter.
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
            if (context != null)
            {
                // Takes the current position and always pushes position + 1 back, even when the
                // name or the statement context is missing. Positions therefore follow the column
                // order in the text: for (a, b, c) they are 0, 1 and 2.
                if (_columnIndexStack.TryPop(out var columnIndex))
                {
                    if (_context.TryPeak(out var statementContext))
                    {
                        var ids = context.id();

                        if (statementContext != null && ids != null)
                        {
                            // For a multi-part column id, only the last part is kept as the column
                            // name.
                            var name = TSqlNormalizationHelper.GetIdText(ids.LastOrDefault());
                            if (name != null)
                            {
                                statementContext.Columns.Add(new WriteColumnReference(name, columnIndex, statementContext.TableName, statementContext.TableSchema));
                            }
                        }
                    }

                    _columnIndexStack.Push(columnIndex + 1);
                }
            }

            base.EnterInsert_column_id(context);
        }

        public override void EnterTable_value_constructor(TSqlParser.Table_value_constructorContext context)
        {
            if (context != null)
            {
                if ( _context.TryPeak(out var statementContext))
                {
                    if (statementContext != null)
                    {
                        // Numbers each row and each expression within its row from zero, skipping
                        // null entries without advancing. VALUES (1, 2), (3, 4) gives (row 0,
                        // value 0), (0, 1), (1, 0) and (1, 1).
                        var rowIndex = 0;
                        var expressionLists = context.expression_list();

                        for (int i = 0; i < expressionLists.Length; i++)
                        {
                            var expressionList = expressionLists[i];

                            if (expressionList != null)
                            {
                                var expressions = expressionList.expression();
                                var valueIndex = 0;

                                for (int e = 0; e < expressions.Length; e++)
                                {
                                    var expression = expressions[e];

                                    if (expression != null)
                                    {
                                        statementContext.Values.Add(new WriteColumnValue(expression.GetTextWithIgnoredChannels(), rowIndex, valueIndex));
                                        valueIndex++;
                                    }
                                }

                                rowIndex++;
                            }
                        }
                    }
                }
            }

            base.EnterTable_value_constructor(context);
        }
        
        public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
        {
            // Returns the live collection, which grows with every insert statement the listener
            // exits.
            return _constructs;
        }

        private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();

        private readonly Stack<InsertStatementContext> _context = new Stack<InsertStatementContext>();
        private readonly Stack<int> _columnIndexStack = new Stack<int>();

        /// <summary>
        /// Pending state for one INSERT. Its columns and values are hash sets, so entries that
        /// compare equal are stored only once.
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
