/*
 * Builds, from an ANTLR parse tree of SQL Server code, a map from the text of each outermost
 * SELECT statement to a description of its output columns and the tables that feed each one.
 * VisitTree replaces the result dictionary and walks the tree, and VisitSelect_statement sends
 * each statement down the GetSource overloads: query expression, then the fold of its UNION parts,
 * then the query specification. A query specification gets its FROM clause from ParseTableSources
 * and its select list from ParseSelectList and ParseExpression, and then resolves each column
 * reference against those tables. Derived tables in FROM recurse through a separate visitor, while
 * scalar subqueries go straight through GetSource.
 */
using System;
using Antlr4.Runtime.Misc;
using Telrario.Antlr.Grammars.SqlServer;
using DalteNo.Logs;
using Context = Telrario.Antlr.Grammars.SqlServer.SqlServerParser.Select_statementContext;
using static Telrario.Antlr.Grammars.SqlServer.SqlServerParser;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.SqlParsers.SqlServer
{
    /// <summary>
    /// The bool each Visit method returns is never read by this class, so it works only as a way to
    /// keep or stop the default walk over children.
    /// </summary>
    public class PtNodeCreatorVisitor : SqlServerBaseVisitor<bool>
    {
        /// <summary>
        /// Each call starts a fresh dictionary, so a dictionary returned by an earlier call is not
        /// touched by later calls on the same instance.
        /// </summary>
        public Dictionary<string, PtNodeSource> VisitTree(Antlr4.Runtime.Tree.IParseTree tree)
        {
            _outSources = new Dictionary<string, PtNodeSource>();
            Visit(tree);
            return _outSources;
        }

        /// <summary>
        /// Because this override does not call the base method, the children of a matched statement
        /// are not walked. Selects nested inside it never get their own entry, and are reached only
        /// through the GetSource recursion.
        /// </summary>
        public override bool VisitSelect_statement([NotNull] Context context)
        {
            var source = GetSource(context);
            if (source != null)
            {
                var ctxStr = context.GetText();
                // The statement's text is used as the key. The same text recorded twice within one
                // tree shares one entry.
                _outSources[ctxStr] = source;
            }

            return true;
        }

        /// <summary>
        /// Returns null when the statement has no query expression; the caller then skips it.
        /// </summary>
        private PtNodeSource GetSource([NotNull] Context rv)
        {
            var innerCtx = rv.query_expression();
            if (innerCtx != null)
            {
                return GetSource(innerCtx);
            }

            return null;
        }

        /// <summary>
        /// Resolves the leading part first, either a parenthesised query expression or a plain
        /// query specification, and then folds every UNION branch into it from left to right.
        /// </summary>
        private DerivedNodeSource GetSource(Query_expressionContext rw)
        {
            DerivedNodeSource curSrc = null;
            if (rw.query_expression() != null)
            {
                curSrc = GetSource(rw.query_expression());
            }
            else
            {
                curSrc = GetSource(rw.query_specification());
            }

            // For A UNION B UNION C the result is Union(Union(A, B), C), so the column aliases
            // always come from A.
            var subUnions = rw.union();
            if (subUnions != null && subUnions.Length > 0)
            {
                foreach (var s in subUnions)
                {
                    if (s.query_expression() != null && s.query_expression().Length > 0)
                    {
                        foreach (var curEx in s.query_expression())
                        {
                            curSrc = UnionDerivedSources(curSrc, GetSource(curEx));
                        }
                    }
                    else if (s.query_specification() != null)
                    {
                        curSrc = UnionDerivedSources(curSrc, GetSource(s.query_specification()));
                    }
                }
            }

            return curSrc;
        }

        /// <summary>
        /// Merges two union branches column by column, keeping the alias of a and the aliases of
        /// a's columns.
        /// </summary>
        private static DerivedNodeSource UnionDerivedSources(DerivedNodeSource a, DerivedNodeSource b)
        {
            // A branch whose column count differs is dropped after the warning, and a is returned
            // unchanged.
            if (a.Cols.Count != b.Cols.Count)
            {
                Logging.LogWarning("Invalid union detected - different number of columns");
                return a;
            }

            // Adds to each column of a every source key of b's column at the same position that is
            // not already there. On a duplicate key, a's entry wins: if a has {Id} and b has {Id,
            // Code}, the result is {Id, Code} with Id taken from a.
            var newCols = new List<PtCol>();
            newCols.AddRange(a.Cols);
            for (var i = 0; i < newCols.Count; ++i)
            {
                foreach (var col in b.Cols[i].Sources)
                {
                    if (!newCols[i].Sources.ContainsKey(col.Key))
                    {
                        newCols[i].Sources.Add(col.Key, col.Value);
                    }
                }
            }

            return new DerivedNodeSource()
            {
                Alias = a.Alias,
                Cols = newCols
            };
        }

        /// <summary>
        /// Turns one SELECT ... FROM block into a DerivedNodeSource whose Cols follow the select
        /// list in order, and each column maps source column names to the table source they come
        /// from.
        /// </summary>
        private DerivedNodeSource GetSource([NotNull] Query_specificationContext rz)
        {
            var tables = ParseTableSources(rz.table_source());
            var selCols = ParseSelectList(rz.select_list(), tables);
            // Null comes only from a select list that assigns to an @ variable. Such a query
            // yields no columns, and as a top-level statement it is not recorded.
            if (selCols == null)
            {
                return null;
            }

            DerivedNodeSource outSrc = new DerivedNodeSource()
            {
                Cols = new List<PtCol>()
            };

            foreach (var c in selCols)
            {
                if (c != null)
                {
                    var outCol = new PtCol()
                    {
                        Alias = c.Alias,
                        Sources = new Dictionary<string, PtNodeSource>()
                    };

                    // Constant sources are not written to Sources, so a column made only of
                    // literals ends up with an empty dictionary.
                    foreach (var cs in c.Sources)
                    {
                        if (cs is ColumnSource srcCol)
                        {
                            // Columns without a table prefix have an empty TableName, and tables
                            // without an alias have an empty Alias. An unqualified column
                            // therefore matches the first unaliased table; a column prefixed with
                            // the name of an unaliased table matches that table. When nothing
                            // matches, Find returns null and that null is stored as the column's
                            // source.
                            outCol.Sources[srcCol.Name] = tables.Find(t => t.Alias == srcCol.TableName) ??
                                tables.Find(t => string.IsNullOrEmpty(t.Alias) && t is TableNodeSource tn && tn.TableName == srcCol.TableName);
                        }

                        // A scalar subquery adds every source of every one of its columns. Keys
                        // are column names, so a later entry with the same name replaces an
                        // earlier one.
                        if (cs is DerivedColumnSource srcColD)
                        {
                            foreach (var srcTable in srcColD.Table.Cols)
                            {
                                foreach (var srcTableData in srcTable.Sources)
                                {
                                    outCol.Sources[srcTableData.Key] = srcTableData.Value;
                                }
                            }
                        }
                    }

                    outSrc.Cols.Add(outCol);
                }
            }

            return outSrc;
        }

        /// <summary>
        /// Each select-list element becomes a SelectListCol. Null means a variable assignment was
        /// found, and an empty list means an element could not be understood; in that case the
        /// whole list is dropped rather than returned in part.
        /// </summary>
        private List<SelectListCol> ParseSelectList(Select_listContext sa, List<PtNodeSource> sb)
        {
            var t = new List<SelectListCol>();
            foreach (var s in sa.select_list_elem())
            {
                var fcName = s.full_column_name();
                var ex = s.expression();
                var asCtx = s.column_alias();

                // Stays empty when there is no AS alias, so the automatic alias below can apply.
                var asName = string.Empty;
                if (asCtx != null)
                {
                    // Column alias
                    asName = CleanQuotes(asCtx.GetText());
                }

                SelectListCol addCol = null;
                if (fcName != null)
                {
                    // Column name or *.
                    var colName = CleanQuotes(fcName.column_name().GetText());
                    var tabName = fcName.table_name() != null
                        ? CleanQuotes(fcName.table_name().table.GetText())
                        : "";

                    addCol = new SelectListCol()
                    {
                        Sources = new List<PtSource>() {new ColumnSource() {Name = colName, TableName = tabName}},
                        Alias = asName
                    };
                }
                else if (ex != null)
                {
                    // The T-SQL form alias = expression is parsed as an equality comparison. The
                    // left side names the column and the right side supplies its sources.
                    if (ex is Binary_operator_expressionContext boeCtx && boeCtx.comparison_operator() != null && boeCtx.comparison_operator().GetText() == "=")
                    {
                        if (boeCtx.expression()[0] is Column_ref_expressionContext crCtx)
                        {
                            // Column alias.
                            var alias0 = CleanQuotes(crCtx.full_column_name().column_name().GetText());

                            addCol = new SelectListCol()
                            {
                                Sources = ParseExpression(boeCtx.expression()[1], sb),
                                Alias = alias0
                            };
                        }
                        else if (boeCtx.expression()[0] is Primitive_expressionContext && boeCtx.expression()[0].GetText().StartsWith("@"))
                        {
                            // An element such as @x = col assigns to a variable, so the select
                            // produces no result columns and null is returned at once.
                            return null;
                        }
                    }
                    else
                    {
                        // Every other expression, such as a + b, CASE, a function call or a
                        // subquery, is reduced to its sources by ParseExpression.
                        addCol = new SelectListCol()
                        {
                            Sources = ParseExpression(ex, sb),
                            Alias = asName
                        };
                    }
                }

                // addCol is still null when an equality's left side is neither a column nor an @
                // variable, or when the element has neither a column name nor an expression.
                if (addCol != null)
                {
                    // We want to automatically include the alias for embedded columns
                    if (string.IsNullOrEmpty(addCol.Alias) && addCol.Sources.Count == 1 && addCol.Sources[0] is ColumnSource sourceCol)
                    {
                        addCol.Alias = sourceCol.Name;
                    }

                    t.Add(addCol);
                }
                else
                {
                    // Something unknown is going on, we need to bail early to avoid improper results.
                    return new List<SelectListCol>();
                }
            }

            return t;
        }

        /// <summary>
        /// Strips one pair of enclosing brackets or double quotes, so [Name] becomes Name and "Id"
        /// becomes Id. Strings of two characters or fewer, such as [], come back unchanged.
        /// </summary>
        private static string CleanQuotes(string col)
        {
            var len = col.Length;
            if (len > 2)
            {
                if (col[0] == '[' && col[len - 1] == ']')
                {
                    return col.Substring(1, len - 2);
                }

                if (col[0] == '"' && col[len - 1] == '"')
                {
                    return col.Substring(1, len - 2);
                }
            }

            return col;
        }

        /// <summary>
        /// Reduces a select expression to the column, constant and subquery sources it reads. Any
        /// shape not handled here gives an empty list, meaning no sources rather than failure.
        /// </summary>
        private List<PtSource> ParseExpression(ExpressionContext sd, List<PtNodeSource> se)
        {
            var outp = new List<PtSource>();
            // Parentheses add nothing, so the inner expression is parsed in their place.
            while (sd is Bracket_expressionContext bc)
            {
                return ParseExpression(bc.expression(), se);
            }

            // Only + (concatenation or addition) takes sources from both sides. Any other binary
            // operator returns an empty list.
            while (sd is Binary_operator_expressionContext bo)
            {
                if (bo.op != null && bo.op.Text == "+")
                {
                    outp.AddRange(ParseExpression(bo.expression()[0], se));
                    outp.AddRange(ParseExpression(bo.expression()[1], se));
                }

                return outp;
            }

            // The table prefix is empty when the column is unqualified; GetSource relies on this
            // to match unaliased tables.
            if (sd is Column_ref_expressionContext cr)
            {
                // Single column expr
                var fcName = cr.full_column_name();
                var colName = CleanQuotes(fcName.column_name().GetText());
                var tabName = fcName.table_name() != null
                    ? CleanQuotes(fcName.table_name().table.GetText())
                    : "";

                outp.Add(new ColumnSource() {Name = colName, TableName = tabName});
                return outp;
            }

            // Only the result branches (THEN and ELSE values) are collected. The tested input and
            // the WHEN values do not flow into the column.
            if (sd is Case_expressionContext caseE)
            {
                var caseExpr = caseE.case_expr();
                // In a searched CASE the conditions are search_conditions, so expression() holds
                // only the result values.
                if (caseExpr.search_condition() != null && caseExpr.search_condition().Length > 0)
                {
                    // transact-sql 'case' expr, all searches listed explicitly
                    foreach (var expression in caseExpr.expression())
                    {
                        outp.AddRange(ParseExpression(expression, se));
                    }
                }
                else
                {
                    // simple 'case' expr with extra start identifier
                    for (int n =0; n < caseExpr.children.Count-1;)
                    {
                        // The index steps over the children. For CASE x WHEN 1 THEN a ELSE b END
                        // it goes 0 (CASE, +4) to 4 (THEN, reads a at 5), then 6 (ELSE, reads b at
                        // 7), then 8, where the loop bound Count-1 ends the walk.
                        var err_txt = ((Antlr4.Runtime.Tree.ITerminalNode) caseExpr.children[n]).Symbol.Text.ToUpperInvariant();
                        if (err_txt == "CASE")
                        {
                            // starting from 'case' id (jump over)
                            n += 4;
                        }
                        else if (err_txt == "WHEN")
                        {
                            // jump over 'when' & expression after
                            n += 2;
                        }
                        else if (err_txt == "THEN" || err_txt == "ELSE")
                        {
                            // -- process scalar-conditionals
                            var scalarConditional = ParseExpression(caseExpr.children[n + 1] as ExpressionContext, se);
                            // .. then jump
                            outp.AddRange(scalarConditional);
                            n += 2;
                        }
                        else if (err_txt == "END")
                        {
                            break;
                        }
                    }
                }

                return outp;
            }

            
            // A literal value is recorded as a ConstantSource, which GetSource later leaves out of
            // the column's sources.
            while (sd.children[0] is ConstantContext consC)
            {
                outp.Add(new ConstantSource() {Value = consC.GetText()});
                return outp;
            }

            // Function calls keep only the arguments whose value passes into the result. Arguments
            // used as lengths, positions or styles are ignored.
            if (sd is Function_call_expressionContext exprC)
            {
                if (exprC.expression() != null)
                {
                    // Brackets.
                    return ParseExpression(exprC.expression(), se);
                }

                var func = exprC.function_call();
                // Built-in functions written as keywords: CAST, CONVERT and NULLIF take their
                // first expression, COALESCE takes every argument, and any other keyword function
                // gives no sources.
                while (func.children[0] is Antlr4.Runtime.Tree.ITerminalNode ccc)
                {
                    var cctxt = ccc.Symbol.Text.ToUpperInvariant();
                    if (cctxt == "CAST" || cctxt == "CONVERT" || cctxt == "NULLIF")
                    {
                        outp.AddRange(ParseExpression(func.expression()[0], se));
                    }
                    else if (cctxt == "COALESCE")
                    {
                        foreach (var expression in func.expression_list().expression())
                        {
                            outp.AddRange(ParseExpression(expression, se));
                        }
                    }

                    return outp;
                }

                // Named scalar functions are matched in upper case, and any name not listed gives
                // an empty list.
                while (func.children[0] is Scalar_function_nameContext fnc)
                {
                    var name = fnc.func_proc_name().procedure.GetText().ToUpper();
                    // A call with no argument list gets an empty array instead of null.
                    var expressions = func.expression_list()?.expression() ?? new ExpressionContext[0];
                    if (name != null)
                    {
                        switch (name)
                        {
                            case "LOWER":
                            case "UPPER":
                            case "LTRIM":
                            case "RTRIM":
                            case "LEFT":
                            case "RIGHT":
                            case "SUBSTRING":
                            {
                                outp.AddRange(ParseExpression(expressions[0], se));
                                break;
                            }
                            // STUFF(s, start, length, insert) keeps the original string and the
                            // inserted one. REPLACE keeps the input and the replacement but not
                            // the searched pattern.
                            case "STUFF":
                            {
                                outp.AddRange(ParseExpression(expressions[0], se));
                                outp.AddRange(ParseExpression(expressions[3], se));
                                break;
                            }
                            case "REPLACE":
                            {
                                outp.AddRange(ParseExpression(expressions[0], se));
                                outp.AddRange(ParseExpression(expressions[2], se));
                                break;
                            }
                            case "ISNULL":
                            {
                                outp.AddRange(ParseExpression(expressions[0], se));
                                outp.AddRange(ParseExpression(expressions[1], se));
                                break;
                            }
                        }
                    }

                    return outp;
                }
            }

            // Anything that is not a subquery by this point has no sources that can be traced.
            if (!(sd is Subquery_expressionContext sqc))
            {
                // Can't find
                return new List<PtSource>();
            }

            // The subquery is resolved directly rather than visited, so it appears only inside
            // this column and never as a top-level entry.
            var subSel = sqc.subquery().GetChild<Select_statementContext>(0);
            var subSelOut = GetSource(subSel) as DerivedNodeSource;
            outp.Add(new DerivedColumnSource() { Table = subSelOut });
            return outp;
        }

        /// <summary>
        /// Flattens the FROM clause into one list of table sources that column references are
        /// matched against by alias or by table name.
        /// </summary>
        private static List<PtNodeSource> ParseTableSources(Table_sourceContext[] sf)
        {
            // Table joined ctxs can refer to single tables, or more complicated ones. We want the simplified version of tables, while extracting all the data
            var tabItems = new List<Table_source_itemContext>();
            // Each table_source contributes its first item and then the item directly under each
            // of its join parts.
            foreach (Table_sourceContext ts in sf)
            {
                tabItems.Add(ts.table_source_item_joined().table_source_item());
                var tb = ts.table_source_item_joined().join_part();
                foreach (var jp in tb)
                {
                    tabItems.Add(jp.table_source().table_source_item_joined().table_source_item());
                }
            }

            var outTab = new List<PtNodeSource>();
            foreach (var ti in tabItems)
            {
                // An empty alias means the table is unaliased, which is what unqualified columns
                // are matched against.
                var tabAlias = "";
                if (ti.as_table_alias() != null)
                {
                    // Table has alias
                    tabAlias = CleanQuotes(ti.as_table_alias().table_alias().id().GetText());
                }

                // A plain table keeps its name, and its schema when one is written.
                if (ti.table_name_with_hint() != null)
                {
                    // Normal Table
                    var tabName = CleanQuotes(ti.table_name_with_hint().table_name().table.GetText());
                    var tabSchema = string.Empty;
                    var schemaCtx = ti.table_name_with_hint().table_name().schema;
                    if (schemaCtx != null)
                    {
                        tabSchema = CleanQuotes(schemaCtx.GetText());
                    }

                    outTab.Add(new TableNodeSource()
                    {
                        TableName = tabName,
                        TableSchema = tabSchema,
                        Alias = tabAlias
                    });
                }

                if (ti.derived_table() != null)
                {
                    // Sub-select as table
                    var visitor = new PtNodeCreatorVisitor();
                    // A separate visitor keeps the dictionary this outer walk is filling apart
                    // from the sub-select's results. Every entry found takes the derived table's
                    // alias, so outer columns can refer to it.
                    var subItem = visitor.VisitTree(ti.derived_table());
                    foreach (var kp in subItem)
                    {
                        kp.Value.Alias = tabAlias;
                        outTab.Add(kp.Value);
                    }
                }
            }

            return outTab;
        }

        /// <summary>
        /// Filled by VisitSelect_statement during a walk and replaced at the start of each
        /// VisitTree call.
        /// </summary>
        private Dictionary<string, PtNodeSource> _outSources = new Dictionary<string, PtNodeSource>();

        // Select-list column is a combination of elements 
        private class SelectListCol
        {
            // List out of sources
            private List<PtSource> _mSources;

            /// <summary>
            /// Empty until an AS alias, an alias = expression form or a single bare column supplies
            /// it.
            /// </summary>
            private string _mAlias;

            /// <summary>
            /// The expression sources of one select-list element; these are resolved against the
            /// FROM tables only in GetSource.
            /// </summary>
            public List<PtSource> Sources
            {
                get => _mSources;
                set => _mSources = value;
            }

            public string Alias
            {
                get => _mAlias;
                set => _mAlias = value;
            }
        }

        /// <summary>
        /// Empty base type, so column, constant and subquery sources can share one list.
        /// </summary>
        private class PtSource
        {
        }

        /// <summary>
        /// A column reference as written. TableName is the prefix, or empty when there is none.
        /// </summary>
        private class ColumnSource : PtSource
        {
            private string _mName;
            private string _mTableName;

            public string Name
            {
                get => _mName;
                set => _mName = value;
            }

            public string TableName
            {
                get => _mTableName;
                set => _mTableName = value;
            }
        }

        /// <summary>
        /// Holds a literal's source text; GetSource never turns it into a column source.
        /// </summary>
        private class ConstantSource : PtSource
        {
            private string _mValue;

            public string Value
            {
                get => _mValue;
                set => _mValue = value;
            }
        }

        private class DerivedColumnSource : PtSource
        {
            // A column which is derived from a table
            private DerivedNodeSource _mDerivedNodeSource;

            /// <summary>
            /// The resolved columns of a scalar subquery, whose sources are copied into the outer
            /// column.
            /// </summary>
            public DerivedNodeSource Table
            {
                get => _mDerivedNodeSource;
                set => _mDerivedNodeSource = value;
            }
        }
    }
}
