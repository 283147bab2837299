using System;
using System.Collections.Generic;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using AntlrParsers.SqlServer;

namespace LanlaTra.SqlParsers.SqlServer
{
    /// <summary>
    /// Walks through the given tree and makes
    /// a query string/result pair for each
    /// insert/update query found
    /// </summary>
    public class UpdateInsertQueryParamsVisitor : SqlServerBaseVisitor<bool>
    {
        /// <summary>
        /// Keyed by the full text of the DML clause, so two identical statement texts map to one
        /// entry.
        /// </summary>
        private Dictionary<string, ModifiedColumn[]> parsedStatements = new Dictionary<string, ModifiedColumn[]>();
        private static readonly ModifiedColumn[] _emptyColumnArray = new ModifiedColumn[0];

        /// <summary>
        /// Starts walking the tree, returns a dictionary of statements to results
        /// </summary>
        /// <param name="tree"></param>
        /// <returns></returns>
        public Dictionary<string, ModifiedColumn[]> VisitTree(IParseTree tree)
        {
            // A fresh dictionary per call, so results from an earlier tree never leak into this
            // one and a returned dictionary is not mutated by a later walk.
            parsedStatements = new Dictionary<string, ModifiedColumn[]>();
            Visit(tree);
            return parsedStatements;
        }

        public override bool VisitDml_clause([NotNull] SqlServerParser.Dml_clauseContext context)
        {
            // For every insert or update statement under this clause, pull out the query string
            // and the columns that are set from query parameters.
            foreach (var child in context.children)
            {
                if (child is SqlServerParser.Insert_statementContext insertStatement)
                {
                    var paramArray = ParseInsertStatement(insertStatement);
                    // Dictionary.Add throws if the same clause text was already recorded in this
                    // walk.
                    parsedStatements.Add(context.GetText(), paramArray);
                }
                else if (child is SqlServerParser.Update_statementContext updateStatement)
                {
                    var paramArray = ParseUpdateStatement(updateStatement);
                    parsedStatements.Add(context.GetText(), paramArray);
                }
            }

            return true;
        }

        private static ModifiedColumn[] ParseUpdateStatement(SqlServerParser.Update_statementContext updateStatement)
        {
            var updateObject = updateStatement.ddl_object();
            var updateEles = updateStatement.update_elem();
            // An update with no target or no SET elements yields the shared empty array rather
            // than null.
            if (updateObject == null || updateEles == null || updateEles.Length == 0) return _emptyColumnArray;

            var columns = new List<ModifiedColumn>();
            string tableName = StripEscapeCharsFromIds(updateObject.full_table_name().table.GetText());

            for (int i = 0; i < updateEles.Length; i++)
            {
                var updateEle = updateEles[i];
                var updateColName = updateEle.full_column_name();
                var expression = updateEle.expression();
                if (updateColName == null || expression == null)
                {
                    continue;
                }

                var colName = StripEscapeCharsFromIds(updateColName.column_name().GetText());
                var expString = expression.GetText();

                // if it's a param, then save it to ModifiedColumn
                if (expString.StartsWith("@"))
                {
                    int parameterIndex = -1;
                    // Only numbered parameters such as "@3" are mapped; named ones such as "@name"
                    // fail TryParse and are skipped.
                    if (int.TryParse(expString.Substring(1), out parameterIndex))
                    {
                        // TryParse accepts a leading sign, so "@-1" would parse; negative indexes
                        // are dropped here.
                        if (parameterIndex >= 0)
                        {
                            var modifiedColumn = new ModifiedColumn
                            {
                                Name = colName,
                                Table = tableName,
                                ParameterIndex = parameterIndex
                            };

                            columns.Add(modifiedColumn);
                        }
                    }
                }
            }

            return columns.ToArray();
        }

        private static ModifiedColumn[] ParseInsertStatement(SqlServerParser.Insert_statementContext insertStatement)
        {
            var insertObject = insertStatement.ddl_object();
            var valueElements = insertStatement.expression_list();
            var columnNamesList = insertStatement.column_name_list();
            // Inserts without an explicit column list are skipped, because values can only be
            // matched to columns by position.
            if (insertObject == null || valueElements.Length == 0 || columnNamesList == null || columnNamesList.column_name().Length == 0)
            {
                return _emptyColumnArray;
            }

            var columns = new List<ModifiedColumn>();
            string tableName = StripEscapeCharsFromIds(insertObject.full_table_name().table.GetText());

            for (int row = 0; row < valueElements.Length; row++)
            for (int i = 0; i < columnNamesList.column_name().Length; i++)
            {
                var columnName = StripEscapeCharsFromIds(columnNamesList.column_name()[i].GetText());

                // Every set of values is read, VALUES (...), (...), since SQL Server inserts
                // a row for each.
                // To correlate the value with the parameter of the insert statement,
                // we can match the index of the list with the result
                // ie: INSERT INTO Table (Col1, Col2, Col3) VALUES (Val1, Val2, Val3)
                var value = valueElements[row].expression()[i].GetText();

                // if it's a param, then save it to ModifiedColumn
                if (value.StartsWith("@"))
                {
                    int parameterIndex = -1;
                    if (int.TryParse(value.Substring(1), out parameterIndex))
                    {
                        if (parameterIndex >= 0)
                        {
                            var modifiedColumn = new ModifiedColumn
                            {
                                Name = columnName,
                                Table = tableName,
                                ParameterIndex = parameterIndex
                            };

                            columns.Add(modifiedColumn);
                        }
                    }
                }
            }

            return columns.ToArray();
        }

        /// <summary>
        /// Removes the leading and trailing chars from a query ID, if they exist
        /// Usually the escape chars are [ ]
        /// but for various reasons some scripts will use " 
        /// ie) insert into [dbo].["Products"] ...
        /// </summary>
        /// <param name="identifier"></param>
        /// <returns></returns>
        private static string StripEscapeCharsFromIds(string identifier)
        {
            int len = identifier.Length;
            // Needs at least three characters so something remains after stripping, e.g.
            // "[Products]" becomes "Products", while "[]" is returned unchanged.
            if (len > 2)
            {
                if (identifier[0] == '[' && identifier[len-1] == ']')
                {
                    return identifier.Substring(1, len-2);
                }
                else if (identifier[0] == '\"' && identifier[len - 1] == '\"')
                {
                    return identifier.Substring(1, len - 2);
                }
            }
            return identifier;
        }
    }
}
