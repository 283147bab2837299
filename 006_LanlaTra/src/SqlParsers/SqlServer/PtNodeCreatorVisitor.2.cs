using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Tree;
using AntlrParsers.SqlServer;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;

namespace LanlaTra.SqlParsers.SqlServer
{
    /// <summary>
    /// Builds, for each SELECT statement in a parse tree, a tree of output columns mapped to the
    /// table or derived sources they come from. Visitor results are unused; the work goes into
    /// parsedStatements.
    /// </summary>
    public class PtNodeCreatorVisitor : SqlServerBaseVisitor<bool>
    {
        public Dictionary<string, PtNodeSource> VisitTree(IParseTree tree)
        {
            // Reset per call so one instance can be reused; VisitTree returns the fresh
            // dictionary, not a shared one.
            parsedStatements = new Dictionary<string, PtNodeSource>();
            Visit(tree);
            return parsedStatements;
        }

        public override bool VisitSelect_statement([NotNull] SqlServerParser.Select_statementContext context)
        {
            PtNodeSource ns = ParseSelectStatement(context);
            if (ns != null)
            {
                string query = context.GetText();
                // Keyed by the statement text with whitespace removed by GetText; two identical
                // SELECTs in one batch share one entry.
                parsedStatements[query] = ns;
            }
            return true;
        }

        private PtNodeSource ParseSelectStatement([NotNull] SqlServerParser.Select_statementContext context)
        {
            SqlServerParser.Query_expressionContext queryExpression = context.query_expression();
            // Statements without a query expression yield null and are not recorded.
            if (queryExpression != null) return ParseQueryExpression(queryExpression);

            return null;
        }

        private DerivedNodeSource ParseQueryExpression(SqlServerParser.Query_expressionContext context)
        {
            DerivedNodeSource ptNode = null;
            if (context.query_expression() != null)
            {
                // A nested query expression is parsed first, and any UNION parts are merged onto
                // its result below.
                ptNode = ParseQueryExpression(context.query_expression());
            }
            else
            {
                SqlServerParser.Query_specificationContext queryContext = context.query_specification();
                ptNode = ParseQuerySpec(queryContext);
            }

            SqlServerParser.UnionContext[] contexts = context.union();
            if (contexts != null && contexts.Length > 0)
            {
                foreach (SqlServerParser.UnionContext union in contexts)
                {
                    SqlServerParser.Query_expressionContext[] queryContexts = union.query_expression();
                    if (queryContexts != null && queryContexts.Length > 0)
                    {
                        foreach (SqlServerParser.Query_expressionContext queryContext in queryContexts)
                        {
                            // Each union branch is folded into the running node, so SELECT a UNION
                            // SELECT b UNION SELECT c merges left to right.
                            ptNode = UnionPtNode(ptNode, ParseQueryExpression(queryContext));
                        }
                    }
                    else if (union.query_specification() != null)
                    {
                        ptNode = UnionPtNode(ptNode, ParseQuerySpec(union.query_specification()));
                    }
                }
            }
            return ptNode;
        }

        /// <summary>
        /// Merges two union branches column by column by position, as SQL does; the first branch
        /// keeps its aliases.
        /// </summary>
        private static DerivedNodeSource UnionPtNode(DerivedNodeSource one, DerivedNodeSource two)
        {
            // Either branch may be null if its query spec aborted, in which case reading Cols
            // throws here and the caller catches it as a parse failure.
            if (one.Cols.Count != two.Cols.Count)
            {
                DalteNo.Utilities.Logging.LogWarning("Invalid union detected - different number of columns");
                // On a column count mismatch the second branch is dropped rather than failing the
                // whole query.
                return one;
            }

            List<PtCol> cols = new List<PtCol>();
            // Only the list is copied; the PtCol objects are shared, so the merge below also adds
            // sources to the columns of the first branch.
            cols.AddRange(one.Cols);

            for (int i = 0; i < cols.Count; ++i)
            {
                foreach (var tableCol in two.Cols[i].Sources)
                {
                    // A column name already present keeps its first source; the second branch's
                    // source for the same name is ignored.
                    if (!cols[i].Sources.ContainsKey(tableCol.Key))
                    {
                        cols[i].Sources.Add(tableCol.Key, tableCol.Value);
                    }
                }
            }

            return new DerivedNodeSource() { Alias = one.Alias, Cols = cols };
        }

        /// <summary>
        /// Maps each projected column of one query specification to the sources in its FROM clause.
        /// Returns null when a projection can't be tracked.
        /// </summary>
        private DerivedNodeSource ParseQuerySpec([NotNull] SqlServerParser.Query_specificationContext context)
        {
            List<PtNodeSource> sources = GetSources(context.table_source());
            List<ColumnInfo> columns = GetProjections(context.select_list(), sources);

            // null is returned in place of the column list when a projection can't be tracked i.e.:
            // SELECT @Param = col ... this means we have to abort
            if (columns == null)
            {
                return null;
            }

            DerivedNodeSource derivedNode = new DerivedNodeSource() { Cols = new List<PtCol>() };
            foreach (ColumnInfo col in columns)
            {
                // Entries are never null as GetProjections only adds non-null ones; the check is
                // kept as a guard.
                if (col != null)
                {
                    PtCol ptCol = new PtCol() { Alias = col.ColumnAlias, Sources = new Dictionary<string, PtNodeSource>() };

                    foreach (ColumnProjection proj in col.ChildColumns)
                    {
                        // in a standard query we just have to find the source which matches the const and save that in our PtNode structures
                        TableColumn thisColumn = proj as TableColumn;
                        if (thisColumn != null)
                        {
                            // Find returns null when no source matches by alias or, for an
                            // unaliased table, by its name; that null is stored and
                            // later skipped by ColumnSelector.
                            ptCol.Sources[thisColumn.ColumnName] = sources.Find(s => s.Alias == thisColumn.TableName || (string.IsNullOrEmpty(s.Alias) && s is TableNodeSource && ((TableNodeSource)s).TableName == thisColumn.TableName));
                        }

                        // in a query with derived columns (i.e. subqueries instead of given table names)
                        // the DerivedColumn.Source contains the parsed information we need from it
                        // in that case we just want to map the columns in that result to the parent Source
                        DerivedColumn derivedColumn = proj as DerivedColumn;
                        if (derivedColumn != null)
                        {
                            // Every column of the subquery is merged in, keyed by source column
                            // name; a later entry overwrites an earlier one with the same key.
                            foreach (PtCol derivedCol in derivedColumn.Source.Cols)
                            {
                                foreach (var tableColumn in derivedCol.Sources)
                                {
                                    ptCol.Sources[tableColumn.Key] = tableColumn.Value;
                                }
                            }
                        }
                    }

                    derivedNode.Cols.Add(ptCol);
                }
            }

            return derivedNode;
        }

        /// <summary>
        /// Returns one ColumnInfo per select list element, null when a value is assigned to a
        /// variable, or an empty list when an element has no trackable form.
        /// </summary>
        private List<ColumnInfo> GetProjections(SqlServerParser.Select_listContext context, List<PtNodeSource> sources)
        {
            List<ColumnInfo> columns = new List<ColumnInfo>();
            foreach (SqlServerParser.Select_list_elemContext elemContext in context.select_list_elem())
            {
                SqlServerParser.Full_column_nameContext columnNameContext = elemContext.full_column_name();
                SqlServerParser.ExpressionContext exprColumnContext = elemContext.expression();

                // check for an alias and save it if there is one
                string selectedColAlias = string.Empty;
                SqlServerParser.Column_aliasContext columnAliasContext = elemContext.column_alias();
                if (columnAliasContext != null)
                {
                    // remove any escape chars from identifiers
                    selectedColAlias = StripEscapeCharsFromIds(columnAliasContext.GetText());
                }

                // check for columns
                ColumnInfo thisChildColumn = null;
                if (columnNameContext != null)
                {
                    // remove any escape chars from identifiers
                    string columnName = StripEscapeCharsFromIds(columnNameContext.column_name().GetText());
                    // An empty table name only matches a source whose alias is also empty.
                    string tableName = columnNameContext.table_name() != null ? StripEscapeCharsFromIds(columnNameContext.table_name().table.GetText()) : "";

                    // create our projection element
                    thisChildColumn = new ColumnInfo()
                    {
                        ChildColumns = new List<ColumnProjection>() { new TableColumn() { ColumnName = columnName, TableName = tableName}},
                        ColumnAlias = selectedColAlias
                    };
                }
                else if (exprColumnContext != null)
                {

                    // if we have an expression, then we should check to see if its an=artificial alias operator (which transfers the column name to the end of the statement
                    // E.g. SELECT ColumnName = Col, ColumnName2 = Col2 FROM Table
                    SqlServerParser.Binary_operator_expressionContext exprContext = exprColumnContext as SqlServerParser.Binary_operator_expressionContext;

                    // the reason we check for prior aliases is to support the following
                    // SELECT col AS c1, colwithalias = c1, ... FROM Table
                    // when we encounter colwithalias = cx, we should set the ColumnAlias to colwithalias
                    if (exprContext != null && exprContext.comparison_operator() != null && exprContext.comparison_operator().GetText() == "=")
                    {
                        // SELECT foo = (known source) - save the alias with the provided one
                        SqlServerParser.Column_ref_expressionContext colRefExpr = exprContext.expression()[0] as SqlServerParser.Column_ref_expressionContext;
                        if (colRefExpr != null)
                        {
                            // remove any escape chars from identifiers
                            string priorAlias = StripEscapeCharsFromIds(colRefExpr.full_column_name().column_name().GetText());
                            thisChildColumn = new ColumnInfo() { ChildColumns = GetProjectionsFromExpression(exprContext.expression()[1], sources), ColumnAlias = priorAlias };
                        }
                        // SELECT @Param = colName ... - the value goes into a variable, not a column we can track
                        else
                        {
                            SqlServerParser.ExpressionContext rightHandSideExpr = exprContext.expression()[0];
                            // Any other left side leaves thisChildColumn null, which empties the
                            // whole result below.
                            if (rightHandSideExpr is SqlServerParser.Primitive_expressionContext && rightHandSideExpr.GetText().StartsWith("@"))
                            {
                                // indicates an unknown column is being selected.  this means that the query is invalid and the query analyser should be skipped
                                return null;
                            }
                        }
                    }
                    else
                    {
                        thisChildColumn = new ColumnInfo() { ChildColumns = GetProjectionsFromExpression(exprColumnContext, sources), ColumnAlias = selectedColAlias };
                    }
                }

                // returned column is either null for unknown or the class with projections
                if (thisChildColumn != null)
                {
                    // alias isnt provided sometimes for single column names - so we tack in the name for the one child column we think its using
                    if (string.IsNullOrEmpty(thisChildColumn.ColumnAlias) && thisChildColumn.ChildColumns.Count == 1 && thisChildColumn.ChildColumns[0] is TableColumn)
                    {
                        thisChildColumn.ColumnAlias = ((TableColumn)thisChildColumn.ChildColumns[0]).ColumnName;
                    }

                    columns.Add(thisChildColumn);
                }
                // encountered an unknown column projection - fail
                else
                {
                    // An empty list, not null, so ParseQuerySpec still builds a node, but with no
                    // columns; GetReadQuery then sees no columns and returns null.
                    return new List<ColumnInfo>();
                }
            }

            return columns;
        }

        /// <summary>
        /// Removes one pair of bracket or double quote delimiters. Strings of length 2 or less are
        /// returned unchanged, so [] stays as it is.
        /// </summary>
        private static string StripEscapeCharsFromIds(string identifier)
        {
            int size = identifier.Length;
            if (size > 2)
            {
                if (identifier[0] == '[' && identifier[size - 1] == ']') return identifier.Substring(1, size - 2);
                if (identifier[0] == '\"' && identifier[size - 1] == '\"') return identifier.Substring(1, size - 2);
            }

            return identifier;
        }

        /// <summary>
        /// Collects every table column, constant or subquery whose value can reach the result of an
        /// expression. An empty list means the expression gives no trackable source.
        /// </summary>
        private List<ColumnProjection> GetProjectionsFromExpression(SqlServerParser.ExpressionContext expr, List<PtNodeSource> sources)
        {
            List<ColumnProjection> result = new List<ColumnProjection>();

            // known projections
            SqlServerParser.Bracket_expressionContext bracketExpr = expr as SqlServerParser.Bracket_expressionContext;
            if (bracketExpr != null)
                return GetProjectionsFromExpression(bracketExpr.expression(), sources);

            SqlServerParser.Binary_operator_expressionContext binOpExpr = expr as SqlServerParser.Binary_operator_expressionContext;
            if (binOpExpr != null)
            {
                // Only string-style + concatenation passes values through; other operators such as
                // - or * contribute no sources.
                if (binOpExpr.op != null && binOpExpr.op.Text == "+")
                {
                    result.AddRange(GetProjectionsFromExpression(binOpExpr.expression()[0], sources));
                    result.AddRange(GetProjectionsFromExpression(binOpExpr.expression()[1], sources));
                }
                return result;
            }

            SqlServerParser.Column_ref_expressionContext colRefContext = expr as SqlServerParser.Column_ref_expressionContext;
            if (colRefContext != null)
            {
                SqlServerParser.Full_column_nameContext colNameContext = colRefContext.full_column_name();
                // remove any escape chars from identifiers
                string columnName = StripEscapeCharsFromIds(colNameContext.column_name().GetText());
                string tableName = colNameContext.table_name() != null ? StripEscapeCharsFromIds(colNameContext.table_name().table.GetText()) : "";

                result.Add(new TableColumn() { ColumnName = columnName, TableName = tableName });
                return result;
            }

            SqlServerParser.Case_expressionContext caseContext = expr as SqlServerParser.Case_expressionContext;
            if (caseContext != null)
            {
                SqlServerParser.Case_exprContext ce = caseContext.case_expr();

                // Searched CASE: every expression in the CASE is collected, including WHEN
                // condition operands, which can add extra sources.
                if (ce.search_condition() != null && ce.search_condition().Length > 0)
                {
                    foreach (SqlServerParser.ExpressionContext exprContext in ce.expression())
                        result.AddRange(GetProjectionsFromExpression(exprContext, sources));
                }
                else
                {
                    // to save on ifs we lagre case statements with just parse the keywords as we get to them
                    // otherwise we would have to write code to retrieve 1-to-n when and else requirements
                    // by using the children we can just check the keywords which are saved as terminal nodes
                    for (int i = 0; i < ce.children.Count - 1;)
                    {
                        // Assumes each visited index holds a terminal keyword; a non-terminal
                        // there makes the cast null and throws, which the analyzer catches.
                        string keyword = (ce.children[i] as ITerminalNode).Symbol.Text.ToUpperInvariant();
                        if (keyword == "CASE") i += 4;
                        else if (keyword == "WHEN") i += 2;
                        else if (keyword == "THEN" || keyword == "ELSE")
                        {
                            List<ColumnProjection> newChildren = GetProjectionsFromExpression(ce.children[i + 1] as SqlServerParser.ExpressionContext, sources);
                            result.AddRange(newChildren);
                            i += 2;
                        }
                        else if (keyword == "END") break;
                    }
                }

                return result;
            }

            // Relies on expr having at least one child; reached before the function call checks,
            // so a constant first child wins.
            SqlServerParser.ConstantContext constExpr = expr.children[0] as SqlServerParser.ConstantContext;
            if (constExpr != null)
            {
                result.Add(new ConstantColumn() { ConstantValue = constExpr.GetText() });
                return result;
            }

            // common functions
            SqlServerParser.Function_call_expressionContext funcCallContext = expr as SqlServerParser.Function_call_expressionContext;
            if (funcCallContext != null)
            {
                // SELECT (SELECT col ...) ... - tsql query needs to be re parsed to scan the subselect's tables
                if (funcCallContext.expression() != null)
                    return GetProjectionsFromExpression(funcCallContext.expression(), sources);

                SqlServerParser.Function_callContext functionCall = funcCallContext.function_call();

                ITerminalNode firstKeywordToken = functionCall.children[0] as ITerminalNode;

                if (firstKeywordToken != null)
                {
                    string firstKeyword = firstKeywordToken.Symbol.Text.ToUpperInvariant();
                    // For these only the first argument carries the value through; the type or the
                    // second NULLIF value is ignored.
                    if (firstKeyword == "CAST" || firstKeyword == "CONVERT" || firstKeyword == "NULLIF")
                        result.AddRange(GetProjectionsFromExpression(functionCall.expression()[0], sources));
                    else if (firstKeyword == "COALESCE")
                        foreach (SqlServerParser.ExpressionContext exprContext in functionCall.expression_list().expression())
                            result.AddRange(GetProjectionsFromExpression(exprContext, sources));

                    // Other built-in keyword functions give no sources.
                    return result;
                }

                SqlServerParser.Scalar_function_nameContext scalarFuncName = functionCall.children[0] as SqlServerParser.Scalar_function_nameContext;

                if (scalarFuncName != null)
                {
                    string funcName = scalarFuncName.func_proc_name().procedure.GetText().ToUpper();
                    SqlServerParser.ExpressionContext[] exprs = functionCall.expression_list()?.expression() ?? new SqlServerParser.ExpressionContext[0];

                    switch (funcName)
                    {
                        case "LOWER":
                        case "UPPER":
                        case "LTRIM":
                        case "RTRIM":
                        case "LEFT":
                        case "RIGHT":
                        case "SUBSTRING":
                            result.AddRange(GetProjectionsFromExpression(exprs[0], sources));
                            break;
                        case "STUFF":
                            result.AddRange(GetProjectionsFromExpression(exprs[0], sources));
                            // The 4th STUFF argument is the inserted text, so it also flows into
                            // the result.
                            result.AddRange(GetProjectionsFromExpression(exprs[3], sources));
                            break;
                        case "REPLACE":
                            result.AddRange(GetProjectionsFromExpression(exprs[0], sources));
                            // For REPLACE, the input and replacement text can appear in the
                            // output, the search pattern cannot.
                            result.AddRange(GetProjectionsFromExpression(exprs[2], sources));
                            break;
                        case "ISNULL":
                            result.AddRange(GetProjectionsFromExpression(exprs[0], sources));
                            result.AddRange(GetProjectionsFromExpression(exprs[1], sources));
                            break;
                        // Functions not listed are treated as producing no trackable column.
                        default:
                            break;
                    }
                    return result;
                }
            }

            SqlServerParser.Subquery_expressionContext subExpr = expr as SqlServerParser.Subquery_expressionContext;
            if (subExpr != null)
            {
                SqlServerParser.Select_statementContext context = subExpr.subquery().GetChild<SqlServerParser.Select_statementContext>(0);

                // A subquery that is not a plain query expression gives a null Source, which
                // ParseQuerySpec would then dereference.
                DerivedNodeSource parsedTree = ParseSelectStatement(context) as DerivedNodeSource;

                result.Add(new DerivedColumn() { Source = parsedTree });

                return result;
            }

            // return an unknown Projection if we hit this point
            return new List<ColumnProjection>();
        }

        /// <summary>
        /// Flattens every FROM item, including joined ones, into a list of named tables and derived
        /// tables, each carrying its alias.
        /// </summary>
        private static List<PtNodeSource> GetSources(SqlServerParser.Table_sourceContext[] context)
        {
            List<SqlServerParser.Table_source_itemContext> sources = new List<SqlServerParser.Table_source_itemContext>();
            foreach (SqlServerParser.Table_sourceContext elemContext in context)
            {
                sources.Add(elemContext.table_source_item_joined().table_source_item());
                foreach (SqlServerParser.Join_partContext joinContext in elemContext.table_source_item_joined().join_part())
                {
                    // Only the first item of each joined table source is taken, so items inside
                    // nested joins are not collected.
                    sources.Add(joinContext.table_source().table_source_item_joined().table_source_item());
                }
            }

            List<PtNodeSource> parsedSources = new List<PtNodeSource>();
            foreach (SqlServerParser.Table_source_itemContext entry in sources)
            {
                string tableAlias = "";
                if (entry.as_table_alias() != null)
                {
                    // remove any escape chars from identifiers
                    tableAlias = StripEscapeCharsFromIds(entry.as_table_alias().table_alias().id().GetText());
                }

                // standard table name / schema name
                if (entry.table_name_with_hint() != null)
                {
                    // remove any escape chars from identifiers
                    string tableName = StripEscapeCharsFromIds(entry.table_name_with_hint().table_name().table.GetText());
                    string schemaName = string.Empty;

                    SqlServerParser.IdContext schemaContext = entry.table_name_with_hint().table_name().schema;
                    if (schemaContext != null)
                    {
                        // remove any escape chars from identifiers
                        schemaName = StripEscapeCharsFromIds(schemaContext.GetText());
                    }

                    parsedSources.Add(new TableNodeSource() { TableName = tableName, TableSchema = schemaName, Alias = tableAlias });
                }

                // derived table from another query / subquery
                if (entry.derived_table() != null)
                {
                    // A new visitor keeps the subquery's statements out of this visitor's
                    // parsedStatements.
                    PtNodeCreatorVisitor visit = new PtNodeCreatorVisitor();
                    var result = visit.VisitTree(entry.derived_table());
                    foreach (var item in result)
                    {
                        // a select with a subquery is handled by query analyzer - know we just want the projection
                        item.Value.Alias = tableAlias;
                        parsedSources.Add(item.Value);
                    }
                }
            }

            return parsedSources;
        }

        /// <summary>
        /// Reassigned by VisitTree; the initializer only covers use before the first call.
        /// </summary>
        private Dictionary<string, PtNodeSource> parsedStatements = new Dictionary<string, PtNodeSource>();

        // children of child columns
        private class ColumnInfo
        {
            public List<ColumnProjection> ChildColumns { get; set; }
            public string ColumnAlias { get; set; }
        }

        // projection types
        private class ColumnProjection
        {
        }

        private class TableColumn : ColumnProjection
        {
            public string TableName { get; set; }
            public string ColumnName { get; set; }
        }

        private class ConstantColumn : ColumnProjection
        {
            public string ConstantValue { get; set; }
        }

        private class DerivedColumn : ColumnProjection
        {
            public DerivedNodeSource Source { get; set; }
        }
    }

}
