using System;
using System.Collections.Generic;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using Telrario.Antlr.Grammars.SqlServer;

namespace LanlaTra.SqlParsers.SqlServer
{
    /// <summary>
    /// Visits T-SQL dml_clause parse tree and returns the types of SQL Commands along with the parameter
    /// on a per table % command basis.  Currently used in Protect for weak sql blocking
    /// </summary>
    public class UpdateInsertQueryParamsVisitor : SqlServerBaseVisitor<bool>
    {
        /// <summary>
        /// Shared zero-length result returned whenever a statement cannot be read; callers get an
        /// empty array, never null.
        /// </summary>
        private static ModifiedColumn[] _emptyColumnArray = new ModifiedColumn[0];

        /// <summary>
        /// For each dml_clause, weak Protect will need to know which columns are modified in
        /// PREPARED STMTs. 
        /// If we get a list: 
        ///     insert into users(id, fname) values('3', @0)
        /// We would get back a ModifiedColumn[] with a single ModifiedColumn { Name = "fname", Table = "users", ParameterIndex = 0}.
        /// Columns modified with Literals, i.e. 'id = 4' will not be returned.
        /// </summary>
        private Dictionary<string, ModifiedColumn[]> parsedStatements = new Dictionary<string, ModifiedColumn[]>();

        public Dictionary<string, ModifiedColumn[]> VisitTree(IParseTree tree)
        {
            // A fresh dictionary per call, so results from an earlier tree are not mixed in and
            // the returned instance is not reused by later calls.
            parsedStatements = new Dictionary<string, ModifiedColumn[]>();
            Visit(tree);
            return parsedStatements;
        }

        public override bool VisitDml_clause([NotNull] SqlServerParser.Dml_clauseContext context)
        {
            foreach (var child in context.children)
            {
                if (child is SqlServerParser.Insert_statementContext insertStatement)
                {
                    var columns = ParseInsertStatement(insertStatement);
                    // Keyed by the clause text; Dictionary.Add throws on a duplicate key, so a
                    // second insert or update under the same clause would raise ArgumentException.
                    parsedStatements.Add(context.GetText(), columns);
                }
                else if (child is SqlServerParser.Update_statementContext updateStatement)
                {
                    var columns = ParseUpdateStatement(updateStatement);
                    parsedStatements.Add(context.GetText(), columns);
                }
            }

            return true;
        }

        /// <summary>
        /// Maps each SET target to its parameter index when the assigned expression is exactly '@'
        /// followed by a non-negative integer; literals and other expressions are skipped.
        /// </summary>
        private static ModifiedColumn[] ParseUpdateStatement(SqlServerParser.Update_statementContext updateStatement)
        {
            // update column values
            var tableObject = updateStatement.ddl_object();
            var updateElements = updateStatement.update_elem();

            // If our tableObject variable is null, because our Update_statementContext is empty
            // or we failed to parse the containing Ddl_objectContext,
            // or our Parser failed to get any Update_elemContexts,
            // return the emptyColumnArray
            if (tableObject == null || updateElements == null || updateElements.Length == 0)
            {
                return _emptyColumnArray;
            }

            var columnModificationState = new List<ModifiedColumn>();
            var tableName = StripEscapeCharsFromIds(tableObject.full_table_name().table.GetText());
            for (var i = 0; i < updateElements.Length; i++)
            {
                var updateElement = updateElements[i];
                // Elements such as variable assignments carry no column name or expression and are
                // skipped rather than dereferenced.
                if (updateElement.full_column_name() == null || updateElement.expression() == null)
                {
                    continue;
                }

                var columnName = StripEscapeCharsFromIds(updateElement.full_column_name().column_name().GetText());
                var parameter = updateElement.expression().GetText(); // '@p0'

                var parameterIndex = -1;
                if (parameter.StartsWith("@"))
                {
                    var cleanedParam = parameter.Substring(1);
                    // Only plain numeric names qualify: '@0' gives index 0, while '@p0' fails
                    // TryParse and is left out.
                    if (int.TryParse(cleanedParam, out parameterIndex) && parameterIndex >= 0)
                    {
                        columnModificationState.Add(new ModifiedColumn
                        {
                            Name = columnName,
                            Table = tableName,
                            ParameterIndex = parameterIndex
                        });
                    }
                }
            }

            return columnModificationState.ToArray();
        }

        private static ModifiedColumn[] ParseInsertStatement(SqlServerParser.Insert_statementContext insertStatement)
        {
            var tableObject = insertStatement.ddl_object();
            var valuesLists = insertStatement.expression_list();
            var columnNameList = insertStatement.column_name_list();

            // If our tableObject variable is null, because our Insert_statementContext is empty
            // or we failed to parse the containing Ddl_objectContext,
            // or our Parser failed to get any Expression_listContexts,
            // or we failed to parse any column names
            // return the emptyColumnArray
            if (tableObject == null ||
                valuesLists.Length == 0 ||
                columnNameList == null ||
                columnNameList.column_name().Length == 0)
            {
                return _emptyColumnArray;
            }

            var columnModificationState = new List<ModifiedColumn>();
            var tableName = StripEscapeCharsFromIds(tableObject.full_table_name().table.GetText());

            for (var row = 0; row < valuesLists.Length; row++)
            for (var i = 0; i < columnNameList.column_name().Length; i++)
            {
                var currentColumn = StripEscapeCharsFromIds(columnNameList.column_name()[i].GetText());
                // Every row is read, and each is indexed by column position, so a row
                // shorter than the column list would throw here.
                var parameter = valuesLists[row].expression()[i].GetText(); // '@p0'
                var parameterIndex = -1;

                if (parameter.StartsWith("@"))
                {
                    var cleanedParam = parameter.Substring(1);
                    // Same rule as for updates: the text after '@' must parse as an int of zero or
                    // more.
                    if (int.TryParse(cleanedParam, out parameterIndex) && parameterIndex >= 0)
                    {
                        columnModificationState.Add(new ModifiedColumn
                        {
                            Name = currentColumn,
                            Table = tableName,
                            ParameterIndex = parameterIndex
                        });
                    }
                }
            }

            return columnModificationState.ToArray();
        }

        /// <summary>
        /// Removes one enclosing pair of [] or "" quotes: "[fname]" becomes "fname". Strings of two
        /// characters or fewer come back unchanged, so "[]" is not reduced to an empty name.
        /// </summary>
        private static string StripEscapeCharsFromIds(string identifier)
        {
            int length = identifier.Length;
            if (length <= 2)
            {
                return identifier;
            }
            else if (identifier[0] == '[' && identifier[length - 1] == ']')
            {
                return identifier.Substring(1, length - 2);
            }
            else if (identifier[0] == '"' && identifier[length - 1] == '"')
            {
                return identifier.Substring(1, length - 2);
            }

            return identifier;
        }
    }
}
