/*
 * Turns a T-SQL parse tree into a lineage model that records, for each column a SELECT returns,
 * which table columns or derived queries feed it. VisitTree clears parsedStatements and walks the
 * tree, and each select_statement reached is parsed into a DerivedNodeSource stored under its own
 * text. For a query specification, GetSources first gathers the FROM and JOIN items.
 * GetProjections and GetProjectionsFromExpression then reduce the select list to ColumnInfo
 * entries, and ParseQuerySpec binds each table column to a source through its qualifier. UNION
 * branches are merged position by position, and derived tables in FROM are parsed by a separate
 * visitor instance.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using Telrario.Antlr.Grammars.SqlServer;
using DalteNo.Logs;
using System;
using System.Collections.Generic;
using System.Linq;
using static Telrario.Antlr.Grammars.SqlServer.SqlServerParser;

namespace LanlaTra.SqlParsers.SqlServer
{
    public class PtNodeCreatorVisitor : SqlServerBaseVisitor<bool>
    {
        /// <summary>
        /// One select-list item before binding: the name it is exposed under and the raw column
        /// references found in its expression.
        /// </summary>
        private class ColumnInfo
        {
            /// <summary>
            /// May hold several entries, for example both columns of a + concatenation, or be empty
            /// when the expression reads no column the parser follows.
            /// </summary>
            public List<ColumnProjection> ChildColumns { get; set; }
            public string ColumnAlias { get; set; }
        }

        /// <summary>
        /// Marker base for what an output column can be made of; ParseQuerySpec tells the kinds
        /// apart with type tests.
        /// </summary>
        private class ColumnProjection
        {

        }

        private class TableColumn : ColumnProjection
        {
            /// <summary>
            /// The qualifier as written in the query, which may be a table alias or a table name,
            /// or empty when the column is unqualified.
            /// </summary>
            public string TableName { get; set; }
            public string ColumnName { get; set; }
        }

        /// <summary>
        /// ParseQuerySpec has no branch for this kind, so a literal contributes no source to its
        /// output column.
        /// </summary>
        private class ConstantColumn : ColumnProjection
        {
            public string ConstantValue { get; set; }
        }

        /// <summary>
        /// A scalar subquery used as a column; all sources of all its columns are copied into the
        /// outer column.
        /// </summary>
        private class DerivedColumn : ColumnProjection
        {
            public DerivedNodeSource Source { get; set; }
        }

        /// <summary>
        /// Replaced by VisitTree on every call and filled only by VisitSelect_statement.
        /// </summary>
        private Dictionary<string, PtNodeSource> parsedStatements = new Dictionary<string, PtNodeSource>();

        /// <summary>
        /// The dictionary returned from an earlier call is not cleared by a later call, because a
        /// new instance is assigned first.
        /// </summary>
        public Dictionary<string, PtNodeSource> VisitTree(IParseTree tree)
        {
            parsedStatements = new Dictionary<string, PtNodeSource>();
            Visit(tree);
            return parsedStatements;
        }

        /// <summary>
        /// Returns true without visiting children, so SELECTs nested inside this statement never
        /// get their own entries; they are reached only through the ParseSelectStatement path.
        /// Statements that parse to null are not recorded.
        /// </summary>
        public override bool VisitSelect_statement([NotNull] SqlServerParser.Select_statementContext context)
        {
            PtNodeSource source = ParseSelectStatement(context);
            if (source != null)
            {
                string statementText = context.GetText();
                // Keyed by the statement text, so two identical SELECTs in one batch share one
                // entry.
                parsedStatements[statementText] = source;
            }
            return true;
        }

        /// <summary>
        /// Returns null when the statement has no query_expression.
        /// </summary>
        private PtNodeSource ParseSelectStatement([NotNull] SqlServerParser.Select_statementContext context)
        {
            Query_expressionContext queryExpContext = context.query_expression();
            if (queryExpContext != null)
            {
                return ParseQueryExpression(queryExpContext);
            }
            return null;
        }

        /// <summary>
        /// A nested query_expression is parsed recursively in place of a query specification. Each
        /// UNION branch, whether given as a query expression or a bare query specification, is then
        /// folded into the running result with UnionPtNode, left to right.
        /// </summary>
        private DerivedNodeSource ParseQueryExpression(Query_expressionContext context)
        {
            DerivedNodeSource ptNodeSource = null;

            if (context.query_expression() != null)
            {
                ptNodeSource = ParseQueryExpression(context.query_expression());
            }
            else
            {
                Query_specificationContext querySpecContext = context.query_specification();

                ptNodeSource = ParseQuerySpec(querySpecContext);
            }

            UnionContext[] unionContexts = context.union();

            if (unionContexts != null && unionContexts.Length > 0)
            {
                foreach (UnionContext unionContext in unionContexts)
                {
                    Query_expressionContext[] queryExpContexts = unionContext.query_expression();
                    if (queryExpContexts != null && queryExpContexts.Length > 0)
                    {
                        foreach (var queryExpContext in queryExpContexts)
                        {
                            ptNodeSource = UnionPtNode(ptNodeSource, ParseQueryExpression(queryExpContext));
                        }
                    }
                    else if (unionContext.query_specification() != null)
                    {
                        ptNodeSource = UnionPtNode(ptNodeSource, ParseQuerySpec(unionContext.query_specification()));
                    }
                }
            }
            return ptNodeSource;
        }

        /// <summary>
        /// Merges two branches by column position. For SELECT a FROM T1 UNION SELECT b FROM T2,
        /// column 0 ends with Sources {a: T1, b: T2}. When both branches use the same key, the
        /// first branch's source is kept. The PtCol objects of one are reused, so their Sources
        /// dictionaries are modified in place.
        /// </summary>
        private static DerivedNodeSource UnionPtNode(DerivedNodeSource one, DerivedNodeSource two)
        {
            if (one.Cols.Count != two.Cols.Count)
            {
                // With mismatched column counts the second branch is discarded entirely and the
                // first is returned unchanged.
                Logging.LogWarning("Invalid union detected - different number of columns");
                return one;
            }

            List<PtCol> mergedCols = new List<PtCol>();
            mergedCols.AddRange(one.Cols);

            for (int i = 0; i < mergedCols.Count; i++)
            {
                foreach (KeyValuePair<string, PtNodeSource> keyValuePair in two.Cols[i].Sources)
                {
                    if (!mergedCols[i].Sources.ContainsKey(keyValuePair.Key))
                    {
                        mergedCols[i].Sources.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                }
            }

            // The merged result keeps the alias of the first branch.
            return new DerivedNodeSource() { Alias = one.Alias, Cols = mergedCols };
        }

        /// <summary>
        /// Returns null only when GetProjections returns null. An empty projection list produces a
        /// DerivedNodeSource with no columns.
        /// </summary>
        private DerivedNodeSource ParseQuerySpec([NotNull] SqlServerParser.Query_specificationContext context)
        {
            //Parse table sources
            List<PtNodeSource> sources = GetSources(context.table_source());

            //Parse projections
            List<ColumnInfo> projections = GetProjections(context.select_list(), sources);
            if (projections == null)
            {
                return null;
            }

            DerivedNodeSource derivedSource = new DerivedNodeSource() { Cols = new List<PtCol>() };
            foreach (ColumnInfo projection in projections)
            {
                // Null projection entries are skipped.
                if (projection != null)
                {
                    PtCol colInfo = new PtCol()
                    {
                        Alias = projection.ColumnAlias,
                        Sources = new Dictionary<string, PtNodeSource>()
                    };

                    foreach (ColumnProjection columnProjection in projection.ChildColumns)
                    {
                        if (columnProjection is TableColumn tableCol)
                        {
                            // Binds by qualifier. A source whose Alias equals the qualifier is
                            // tried first, then an unaliased table whose name equals it. Unaliased
                            // sources carry Alias "", so an unqualified column ("") binds to the
                            // first unaliased source: SELECT Name FROM Users gives {Name: Users}.
                            // With no match the value is null. Two projected columns with the same
                            // name overwrite each other, and the last one wins.
                            colInfo.Sources[tableCol.ColumnName] = sources.Find(s => s.Alias == tableCol.TableName) ??
                                sources.Find(s => string.IsNullOrEmpty(s.Alias) && s is TableNodeSource t && t.TableName == tableCol.TableName);
                        }

                        // Copies every source of every column of the subquery, keyed by the
                        // subquery's own source keys, so the outer column inherits all of them.
                        if (columnProjection is DerivedColumn derivedColumn)
                        {
                            foreach (PtCol innerCol in derivedColumn.Source.Cols)
                            {
                                foreach (var source in innerCol.Sources)
                                {
                                    colInfo.Sources[source.Key] = source.Value;
                                }
                            }
                        }
                    }
                    derivedSource.Cols.Add(colInfo);
                }
            }
            return derivedSource;
        }

        /// <summary>
        /// Builds one ColumnInfo per select-list element, in order. An element that is neither a
        /// column name nor a handled expression, or an '=' whose left side is neither a column nor
        /// a variable, makes the whole method return an empty list. A variable assignment makes it
        /// return null, which ParseQuerySpec passes on as null so the statement is not recorded.
        /// </summary>
        private List<ColumnInfo> GetProjections(Select_listContext context, List<PtNodeSource> sources)
        {
            List<ColumnInfo> result = new List<ColumnInfo>();
            Select_list_elemContext[] listElems = context.select_list_elem();
            foreach (Select_list_elemContext listElem in listElems)
            {
                Full_column_nameContext fullColumnNameContext = listElem.full_column_name();
                ExpressionContext expressionContext = listElem.expression();
                Column_aliasContext columnAliasContext = listElem.column_alias();
                // An element without an alias keeps an empty alias here; the fallback is applied
                // after the element is classified.
                string projectionAlias = string.Empty;
                if (columnAliasContext != null)
                {
                    projectionAlias = StripEscapeCharsFromIds(columnAliasContext.GetText());
                }
                ColumnInfo column = null;
                if (fullColumnNameContext != null)
                {
                    //Simple projection
                    string columnName = StripEscapeCharsFromIds(fullColumnNameContext.column_name().GetText());
                    // Only the table part of the qualifier is kept, so a reference like
                    // dbo.Users.Name is stored with qualifier Users, which is what ParseQuerySpec
                    // matches against aliases and table names.
                    string tableName = fullColumnNameContext.table_name() != null ? StripEscapeCharsFromIds(fullColumnNameContext.table_name().table.GetText()) : "";

                    column = new ColumnInfo
                    {
                        ChildColumns = new List<ColumnProjection>()
                        {
                            new TableColumn
                            {
                                ColumnName = columnName,
                                TableName = tableName
                            }
                        },
                        ColumnAlias = projectionAlias
                    };
                }
                else if (expressionContext != null)
                {
                    // In a select list, an '=' between a column and an expression is the T-SQL
                    // alias-assignment form, so the left side becomes the alias and only the right
                    // side is searched for columns.
                    if (expressionContext is Binary_operator_expressionContext boec &&
                        boec.comparison_operator() != null &&
                        boec.comparison_operator().GetText() == "=")
                    {
                        if (boec.expression()[0] is Column_ref_expressionContext lhCol)
                        {
                            //SELECT [E] = (([LastName] + ',') + [FirstName])
                            string columnName = StripEscapeCharsFromIds(lhCol.full_column_name().column_name().GetText());
                            column = new ColumnInfo
                            {
                                ChildColumns = GetProjectionsFromExpression(boec.expression()[1], sources),
                                ColumnAlias = columnName
                            };
                        }
                        else if (boec.expression()[0] is Primitive_expressionContext &&
                            boec.expression()[0].GetText().StartsWith("@"))
                        {
                            //SELECT @E = ([LastName] + ',')
                            //Ignore variable assignment
                            return null;
                        }
                    }
                    else
                    {
                        //Advanced projection                 
                        column = new ColumnInfo
                        {
                            ChildColumns = GetProjectionsFromExpression(expressionContext, sources),
                            ColumnAlias = projectionAlias
                        };
                    }
                }
                if (column != null)
                {
                    // An unaliased element consisting of exactly one table column takes that
                    // column's name, so SELECT u.[Name] is exposed as Name. Unaliased computed
                    // expressions keep an empty alias, and ColumnSelector's alias lookup from an
                    // outer query cannot reach them.
                    if (string.IsNullOrEmpty(column.ColumnAlias) &&
                        column.ChildColumns.Count == 1 &&
                        column.ChildColumns[0] is TableColumn tableCol)
                    {
                        column.ColumnAlias = tableCol.ColumnName;
                    }
                    result.Add(column);
                }
                else
                {
                    // One element that cannot be classified discards the columns already collected
                    // for this select list.
                    return new List<ColumnInfo>();
                }
            }
            return result;
        }
        /// <summary>
        /// Removes a single enclosing pair of square brackets or double quotes, and only when the
        /// text is longer than two characters. "[Name]" becomes "Name" and "\"Id\"" becomes "Id".
        /// "[]" and unbracketed text are returned unchanged, and doubled inner brackets are left as
        /// written.
        /// </summary>
        private static string StripEscapeCharsFromIds(string identifier)
        {
            int idLen = identifier.Length;
            if (idLen > 2)
            {
                if (identifier[0] == '[' && identifier[idLen - 1] == ']')
                {
                    return identifier.Substring(1, idLen - 2);
                }
                if (identifier[0] == '\"' && identifier[idLen - 1] == '\"')
                {
                    return identifier.Substring(1, idLen - 2);
                }
            }
            return identifier;
        }

        /// <summary>
        /// Collects the column references whose values can flow into the result of an expression.
        /// Brackets are unwrapped, '+' is followed on both sides, and CASE results, constants,
        /// selected functions and scalar subqueries are handled. Every other form yields an empty
        /// list.
        /// </summary>
        private List<ColumnProjection> GetProjectionsFromExpression(ExpressionContext expr, List<PtNodeSource> sources)
        {
            List<ColumnProjection> columns = new List<ColumnProjection>();

            //if the current expression's node type is a ctx then get the child expr
            Bracket_expressionContext bracketExpession = expr as Bracket_expressionContext;
            if (bracketExpession != null)
            {
                return GetProjectionsFromExpression(bracketExpession.expression(), sources);
            }

            Binary_operator_expressionContext binaryOpContext = expr as Binary_operator_expressionContext;
            if (binaryOpContext != null)
            {
                //String Concatenation This works for the most part. But if multiple variables are involved, we won't track them
                if (binaryOpContext.op != null && binaryOpContext.op.Text == "+")
                {
                    columns.AddRange(GetProjectionsFromExpression(binaryOpContext.expression()[0], sources));
                    columns.AddRange(GetProjectionsFromExpression(binaryOpContext.expression()[1], sources));
                }
                return columns;
            }

            Column_ref_expressionContext column_ref_expression = expr as Column_ref_expressionContext;
            if (column_ref_expression != null)
            {
                Full_column_nameContext columnName = column_ref_expression.full_column_name();
                string colName = StripEscapeCharsFromIds(columnName.column_name().GetText());
                string tableName = columnName.table_name() != null ?
                    StripEscapeCharsFromIds(columnName.table_name().table.GetText()) :
                    "";

                columns.Add(new TableColumn { ColumnName = colName, TableName = tableName });
                return columns;
            }

            Case_expressionContext cse = expr as Case_expressionContext;
            if (cse != null)
            {
                // Parse for any columns in case blocks
                Case_exprContext caseExpressionContext = cse.case_expr();

                // For a searched CASE (WHEN condition THEN ...), the expression children are the
                // THEN and ELSE results, so all of them are followed. The conditions are
                // search_conditions and are not included.
                if (caseExpressionContext.search_condition() != null && caseExpressionContext.search_condition().Length > 0)
                {
                    foreach (ExpressionContext expressionContext in caseExpressionContext.expression())
                    {
                        columns.AddRange(GetProjectionsFromExpression(expressionContext, sources));
                    }
                }
                else
                {
                    // A simple CASE also has the input and WHEN values as expressions, so the
                    // tokens are walked instead. For CASE t.Kind WHEN 1 THEN t.A ELSE t.B END,
                    // CASE jumps i by 4 to the first THEN, THEN and ELSE read the next child and
                    // step 2, and WHEN steps 2 to its THEN, so A and B are collected and Kind is
                    // not. The bound Count - 1 keeps i + 1 in range.
                    for (int i = 0; i < caseExpressionContext.children.Count - 1;)
                    {
                        string currText = ((ITerminalNode)caseExpressionContext.children[i]).Symbol.Text.ToUpperInvariant();
                        if (currText == "CASE") { i += 4; }
                        else if (currText == "WHEN") { i += 2; }
                        else if (currText == "THEN" || currText == "ELSE")
                        {
                            List<ColumnProjection> cols = GetProjectionsFromExpression(caseExpressionContext.children[i + 1] as ExpressionContext, sources);
                            columns.AddRange(cols);
                            i += 2;
                        }
                        else if (currText == "END")
                        {
                            break;
                        }
                    }
                }
                return columns;
            }
            else if (expr.children[0] is ConstantContext constantCtx)
            {
                columns.Add(new ConstantColumn { ConstantValue = constantCtx.GetText() });
                return columns;
            }
            else if (expr is Function_call_expressionContext fceExp)
            {
                // When the function-call expression carries its own inner expression, only that
                // expression is followed and the call itself is not examined.
                if (fceExp.expression() != null)
                {
                    return GetProjectionsFromExpression(fceExp.expression(), sources);
                }

                Function_callContext functionCallContext = fceExp.function_call();
                if (functionCallContext.children[0] is ITerminalNode terminalNode)
                {
                    string term = terminalNode.Symbol.Text.ToUpperInvariant();
                    // For these keyword functions only the first expression argument is followed,
                    // so the second argument of NULLIF adds nothing. COALESCE follows every
                    // argument, and any other keyword-form function yields no columns.
                    if (term == "CAST" || term == "CONVERT" || term == "NULLIF")
                    {
                        columns.AddRange(GetProjectionsFromExpression(functionCallContext.expression()[0], sources));
                    }
                    else if (term == "COALESCE")
                    {
                        foreach (ExpressionContext exp in functionCallContext.expression_list().expression())
                        {
                            columns.AddRange(GetProjectionsFromExpression(exp, sources));
                        }
                    }
                    return columns;
                }

                Scalar_function_nameContext scalarFunc = functionCallContext.children[0] as Scalar_function_nameContext;

                if (scalarFunc != null)
                {
                    // Upper-casing makes the name match case-insensitive. Each listed function
                    // passes on only the arguments whose text can reach the output: STUFF passes
                    // its first and fourth arguments (the source and the inserted text), REPLACE
                    // its first and third, and ISNULL both. An unlisted function such as LEN(Name)
                    // contributes no column.
                    string funcName = scalarFunc.func_proc_name().procedure.GetText().ToUpper();
                    ExpressionContext[] expressions = functionCallContext.expression_list()?.expression() ?? new ExpressionContext[0];

                    switch (funcName)
                    {
                        case "LOWER":
                        case "UPPER":
                        case "LTRIM":
                        case "RTRIM":
                        case "LEFT":
                        case "RIGHT":
                        case "SUBSTRING":
                            columns.AddRange(GetProjectionsFromExpression(expressions[0], sources));
                            break;
                        case "STUFF":
                            columns.AddRange(GetProjectionsFromExpression(expressions[0], sources));
                            columns.AddRange(GetProjectionsFromExpression(expressions[3], sources));
                            break;
                        case "REPLACE":
                            columns.AddRange(GetProjectionsFromExpression(expressions[0], sources));
                            columns.AddRange(GetProjectionsFromExpression(expressions[2], sources));
                            break;
                        case "ISNULL":
                            columns.AddRange(GetProjectionsFromExpression(expressions[0], sources));
                            columns.AddRange(GetProjectionsFromExpression(expressions[1], sources));
                            break;
                        default:
                            break;
                    }
                }
                return columns;
            }
            else if (expr is Subquery_expressionContext sqec)
            {
                //Derived Table
                Select_statementContext derivedTableContext = sqec.subquery().GetChild<Select_statementContext>(0);

                DerivedNodeSource derivedSource = ParseSelectStatement(derivedTableContext) as DerivedNodeSource;
                columns.Add(new DerivedColumn { Source = derivedSource });
                return columns;
            }

            return new List<ColumnProjection>();
        }

        /// <summary>
        /// Flattens each FROM item and its joined items into one list in query order, since
        /// ParseQuerySpec takes the first matching source. Each item becomes a TableNodeSource
        /// carrying name, schema and alias, or the statements of a derived table. An item that is
        /// neither adds nothing.
        /// </summary>
        private static List<PtNodeSource> GetSources(Table_sourceContext[] context)
        {
            List<Table_source_itemContext> sources = new List<Table_source_itemContext>();
            foreach (var source in context)
            {
                sources.Add(source.table_source_item_joined().table_source_item());
                foreach (var join in source.table_source_item_joined().join_part())
                {
                    sources.Add(join.table_source().table_source_item_joined().table_source_item());
                }
            }

            List<PtNodeSource> toReturn = new List<PtNodeSource>();

            foreach (Table_source_itemContext source in sources)
            {
                // Unaliased items keep "", which is what lets unqualified columns bind to them in
                // ParseQuerySpec.
                string alias = "";
                if (source.as_table_alias() != null)
                {
                    alias = StripEscapeCharsFromIds(source.as_table_alias().table_alias().id().GetText());
                }

                if (source.table_name_with_hint() != null)
                {
                    string name = StripEscapeCharsFromIds(source.table_name_with_hint().table_name().table.GetText());
                    string schema = string.Empty;
                    // The schema is optional and stays empty when the table name is not
                    // schema-qualified.
                    IdContext schemaCtx = source.table_name_with_hint().table_name().schema;
                    if (schemaCtx != null)
                    {
                        schema = StripEscapeCharsFromIds(schemaCtx.GetText());
                    }
                    toReturn.Add(new TableNodeSource { TableName = name, TableSchema = schema, Alias = alias });
                }

                if (source.derived_table() != null)
                {
                    //Derived Table
                    PtNodeCreatorVisitor v = new PtNodeCreatorVisitor();
                    foreach (var x in v.VisitTree(source.derived_table()))
                    {
                        // Every statement found in the derived table gets the table's alias, which
                        // lets outer qualified columns find it.
                        x.Value.Alias = alias;
                        toReturn.Add(x.Value);
                    }
                }
            }
            return toReturn;
        }
    }
}
