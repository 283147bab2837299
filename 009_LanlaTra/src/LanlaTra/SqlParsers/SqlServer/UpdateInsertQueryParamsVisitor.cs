/*
 * Walks a parsed T-SQL tree and records, for each insert or update statement, which table columns
 * receive a positional parameter written as @n. VisitTree resets the collected dictionary, visits
 * the tree and returns it, keyed by each DML clause's text. Update statements pair SET targets
 * with their values, and inserts pair listed columns with VALUES entries by position. Values other
 * than @ followed by a non-negative integer are skipped. Bracket or double-quote delimiters are
 * stripped from table and column names.
 */
using System;
using System.Collections.Generic;
using Telrario.Antlr.Grammars.SqlServer;

namespace LanlaTra.SqlParsers.SqlServer
{
    public class UpdateInsertQueryParamsVisitor : SqlServerBaseVisitor<bool>
    {
        private static ModifiedColumn[] NoParams = new ModifiedColumn[] { };
        private Dictionary<string, ModifiedColumn[]> modifiedCols = new Dictionary<string, ModifiedColumn[]>();

        public Dictionary<string, ModifiedColumn[]> VisitTree(Antlr4.Runtime.Tree.IParseTree tree)
        {
            // The field persists on the instance, so it is replaced on each call to keep one
            // tree's results from mixing with another's.
            modifiedCols = new Dictionary<string, ModifiedColumn[]>();
            Visit(tree);
            return modifiedCols;
        }

        /// <summary>
        /// The override does not visit its children, so DML clauses nested below this one are not
        /// reached.
        /// </summary>
        public override bool VisitDml_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Dml_clauseContext context)
        {
            foreach (var child in context.children)
            {
                if (child is SqlServerParser.Insert_statementContext iCtx)
                {
                    var cols = GetModifiedColumnsForInsert(iCtx);
                    // Dictionary.Add throws on a repeated key, so two clauses with identical text
                    // raise an ArgumentException, which the read/write analyzer wraps as a parse
                    // exception.
                    modifiedCols.Add(context.GetText(), cols);
                    continue;
                }

                if (!(child is SqlServerParser.Update_statementContext uCtx))
                {
                    continue;
                }

                var paramCols = GetModifiedColumnsForUpdate(uCtx);
                modifiedCols.Add(context.GetText(), paramCols);
            }

            return true;
        }

        private static ModifiedColumn[] GetModifiedColumnsForUpdate(SqlServerParser.Update_statementContext ctx)
        {
            var table = ctx.ddl_object();
            var parameters = ctx.update_elem();

            if (table == null || parameters == null || parameters.Length == 0)
            {
                return NoParams;
            }

            var list = new List<ModifiedColumn>();

            // Only the table part of the full name is kept; any schema prefix is dropped.
            string tableName = RemoveIdBrackets(table.full_table_name().table.GetText());

            foreach (var paramCtx in parameters)
            {
                if (paramCtx.full_column_name() == null || paramCtx.expression() == null)
                {
                    continue;
                }

                string columnName = RemoveIdBrackets(paramCtx.full_column_name().column_name().GetText());
                string expr = paramCtx.expression().GetText();

                int index = -1;
                // "@3" yields index 3. "@p1" fails to parse and "@-1" parses to -1; both are
                // skipped, as is any literal or expression.
                if (!expr.StartsWith("@") || !int.TryParse(expr.Substring(1), out index) || index < 0)
                {
                    continue;
                }

                list.Add(new ModifiedColumn
                {
                    Name = columnName,
                    Table = tableName,
                    ParameterIndex = index
                });
            }

            return list.ToArray();
        }

        private static ModifiedColumn[] GetModifiedColumnsForInsert(SqlServerParser.Insert_statementContext ctx)
        {
            var table = ctx.ddl_object();
            var values = ctx.expression_list();
            var cols = ctx.column_name_list();

            if (table == null || values == null || values.Length == 0 || cols == null || cols.column_name().Length == 0)
            {
                return NoParams;
            }

            var list = new List<ModifiedColumn>();

            string tableName = RemoveIdBrackets(table.full_table_name().table.GetText());

            // Every VALUES row is paired with the column list, so a column can appear once per
            // row: (a, b) VALUES (@0, @1), (@2, @3) gives a@0, b@1, a@2, b@3.
            for (int row = 0; row < values.Length; row++)
            for (int i = 0; i < cols.column_name().Length; i++)
            {
                string columnName = RemoveIdBrackets(cols.column_name()[i].GetText());
                // Assumes each row has at least as many values as listed columns; a shorter row
                // throws out of range.
                string expr = values[row].expression()[i].GetText();

                int index = -1;
                if (!expr.StartsWith("@") || !int.TryParse(expr.Substring(1), out index) || index < 0)
                {
                    continue;
                }

                list.Add(new ModifiedColumn
                {
                    Name = columnName,
                    Table = tableName,
                    ParameterIndex = index
                });
            }

            return list.ToArray();
        }

        private static string RemoveIdBrackets(string source)
        {
            int len = source.Length;
            // Names of two characters or fewer, such as "[]", are returned as they are. "[Users]"
            // becomes "Users" and "\"Name\"" becomes "Name", but a mixed pair like "[x\"" stays
            // unchanged.
            if (len > 2)
            {
                char first = source[0];
                if (first == '[' && source[len - 1] == ']')
                {
                    return source.Substring(1, len - 2);
                }

                if (source[0] == '"' && source[len - 1] == '"')
                {
                    return source.Substring(1, len - 2);
                }
            }

            return source;
        }
    }
}
