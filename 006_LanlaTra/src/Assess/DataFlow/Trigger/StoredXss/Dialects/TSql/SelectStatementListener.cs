/*
 * Records which table columns each T-SQL SELECT reads while an ANTLR tree walker visits the parse
 * tree, and emits one ReadStatementConstruct per standalone SELECT or UNION. Enter handlers push
 * context objects onto one shared stack and exit handlers pop them, so nesting on the stack
 * follows nesting in the tree. Statement scopes hold select-list columns and table sources,
 * column-list scopes number the columns, and column scopes gather the column names one element
 * references. When a statement closes, its columns are matched against its named tables and
 * against the already resolved columns of its derived tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Misc;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public class SelectStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
    {
        /// <summary>
        /// Results gathered across the whole walk, in the order statements close; ResolveConstructs
        /// returns this collection itself.
        /// </summary>
        private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();
        /// <summary>
        /// Holds SelectStatementContext, ColumnListContext and ColumnContext objects mixed
        /// together; each handler acts only when the entry it pops or peeks is the type it asks
        /// for.
        /// </summary>
        private readonly Stack<object> _context = new();

        /// <summary>
        /// Open state for one SELECT scope: columns arrive when its select list closes, table
        /// sources as its FROM items close, and both are read together only when the scope closes.
        /// </summary>
        private class SelectStatementContext
        {
            public IList<Column> Columns { get; } = new List<Column>();
            public IList<TableSource> TableSources { get; } = new List<TableSource>();
        }

        /// <summary>
        /// Alias is what column qualifiers are matched against; it can be null when the FROM item
        /// has no alias.
        /// </summary>
        private record TableSource(string Alias)
        {
            public string Alias { get; init; } = Alias;
        }

        /// <summary>
        /// A parenthesised subquery in FROM, kept as an unresolved inner scope until the enclosing
        /// scope resolves it recursively.
        /// </summary>
        private record DerivedTableSource : TableSource
        {
            public DerivedTableSource(string Alias, SelectStatementContext SelectStatementContext)
                : base(Alias)
            {
                this.SelectStatementContext = SelectStatementContext;
            }

            public SelectStatementContext SelectStatementContext { get; init; }
        }

        private record FinalTableSource : TableSource
        {
            public FinalTableSource(string Alias, string Name, string? Schema)
                : base(Alias)
            {
                this.Name = Name;
                this.Schema = Schema;
            }

            public string? Schema { get; init; }

            public string Name { get; init; }
        }

        /// <summary>
        /// Collects one select list; LastIndex is the position the next element will take.
        /// </summary>
        private class ColumnListContext
        {
            public int LastIndex { get; set; }
            public IList<Column> Columns { get; } = new List<Column>();
        }

        /// <summary>
        /// One select-list element: its optional AS alias and every column name found inside it, so
        /// a.x + b.y gives two references.
        /// </summary>
        private class ColumnContext
        {
            public string? Alias { get; set; }
            public IList<TableSourceReference> TableReferences { get; } = new List<TableSourceReference>();
        }

        /// <summary>
        /// Index is the zero-based position in the select list; Alias stays null when the element
        /// has no AS alias.
        /// </summary>
        private record Column(IList<TableSourceReference> TableSourceReferences, string Alias, int Index);

        /// <summary>
        /// TableSourceName is null for an unqualified column name.
        /// </summary>
        private record TableSourceReference(string TableSourceName, string ColumnName);

        public override void EnterSelect_statement_standalone(
            TSqlParser.Select_statement_standaloneContext context)
        {
            _context.Push(new SelectStatementContext());
            base.EnterSelect_statement_standalone(context);
        }

        public override void ExitSelect_statement_standalone(
            TSqlParser.Select_statement_standaloneContext context)
        {
            // Resolution waits until exit so that the select list and every FROM item of this
            // statement have been collected.
            if (_context.TryPopFor(out SelectStatementContext? selectStatementContext))
            {
                var columnReferences = ResolveColumnReferences(selectStatementContext).ToList();
                _constructs.Add(new ReadStatementConstruct(columnReferences));
            }

            base.ExitSelect_statement_standalone(context);
        }

        public override void EnterDerived_table(TSqlParser.Derived_tableContext context)
        {
            _context.Push(new SelectStatementContext());
            base.EnterDerived_table(context);
        }

        public override void ExitDerived_table(TSqlParser.Derived_tableContext context)
        {
            // The derived table's own scope is popped and attached to the statement scope beneath
            // it; the subquery inside pushed nothing, so this pop takes the scope that its select
            // filled.
            if (_context.TryPopFor(out SelectStatementContext? selectStatementContext) && _context.TryPeakFor(out SelectStatementContext? parentContext))
            {
                if (context.Parent is TSqlParser.Table_source_itemContext table_source_item)
                {
                    // The alias can come back null when the derived table has no AS alias, and
                    // then no qualified reference can match it.
                    var derivedTableSource = new DerivedTableSource(
                        TSqlNormalizationHelper.GetIdText(table_source_item.as_table_alias()
                            ?.table_alias()
                            ?.id())!,
                        selectStatementContext
                    );

                    parentContext.TableSources.Add(derivedTableSource);
                }
            }

            base.ExitDerived_table(context);
        }

        public override void EnterSubquery(TSqlParser.SubqueryContext context)
        {
            // A subquery outside a derived table gets its own select context, so its columns and
            // tables stay apart from the enclosing statement.
            if (context.Parent is not TSqlParser.Derived_tableContext)
            {
                _context.Push(new SelectStatementContext());
            }

            base.EnterSubquery(context);
        }

        public override void ExitSubquery(TSqlParser.SubqueryContext context)
        {
            // Repeats the EnterSubquery condition so pushes and pops pair up; the popped scope is
            // discarded, so columns read in such a subquery produce no construct.
            if (context.Parent is not TSqlParser.Derived_tableContext)
            {
                _context.TryPopFor(out SelectStatementContext? _);
            }

            base.ExitSubquery(context);
        }

        public override void ExitTable_name_with_hint(TSqlParser.Table_name_with_hintContext context)
        {
            // Only named tables directly under a FROM item are recorded, and they go into the
            // innermost statement scope.
            if (_context.TryPeakFor(out SelectStatementContext? selectStatementContext))
            {
                if (context.Parent is TSqlParser.Table_source_itemContext table_source_item)
                {
                    var name = TSqlNormalizationHelper.GetIdText(context.table_name()
                        ?.table);
                    var schema = TSqlNormalizationHelper.GetIdText(context.table_name()
                        ?.schema);
                    var alias = TSqlNormalizationHelper.GetIdText(table_source_item.as_table_alias()
                        ?.table_alias()
                        ?.id());

                    // Without a table name there is nothing to resolve against, so the item is
                    // skipped; a null alias is kept and later replaced by the name.
                    if (name is not null)
                    {
                        var finalTableSource = new FinalTableSource(
                            alias!,
                            name,
                            schema
                        );
                        selectStatementContext.TableSources.Add(finalTableSource);
                    }
                }
            }

            base.ExitTable_name_with_hint(context);
        }

        public override void EnterSelect_list(TSqlParser.Select_listContext context)
        {
            _context.Push(new ColumnListContext());
            base.EnterSelect_list(context);
        }

        public override void ExitSelect_list(TSqlParser.Select_listContext context)
        {
            // Copies the numbered columns into the statement scope beneath, keeping their order so
            // Index still matches list position.
            if (_context.TryPopFor(out ColumnListContext? columnListContext) && _context.TryPeakFor(out SelectStatementContext? selectStatementContext))
            {
                foreach (var selectStatementColumn in columnListContext.Columns)
                {
                    selectStatementContext.Columns.Add(selectStatementColumn);
                }
            }

            base.ExitSelect_list(context);
        }

        public override void EnterSelect_list_elem(TSqlParser.Select_list_elemContext context)
        {
            _context.Push(new ColumnContext());
            base.EnterSelect_list_elem(context);
        }

        public override void ExitSelect_list_elem(TSqlParser.Select_list_elemContext context)
        {
            // A finished element is added to the enclosing list only when a column-list scope is
            // directly beneath it.
            if (_context.TryPopFor(out ColumnContext? columnContext) && _context.TryPeakFor(out ColumnListContext? parentContext))
            {
                var selectStatementColumn = new Column(
                    columnContext.TableReferences,
                    columnContext.Alias!,
                    parentContext.LastIndex
                );
                parentContext.Columns.Add(selectStatementColumn);
                // For SELECT a, b AS c the elements get indexes 0 and 1.
                parentContext.LastIndex += 1;
            }

            base.ExitSelect_list_elem(context);
        }

        public override void ExitAs_column_alias(TSqlParser.As_column_aliasContext context)
        {
            // The alias is applied only while a select element is the innermost scope.
            if (_context.TryPeakFor(out ColumnContext? parentContext))
            {
                var alias = TSqlNormalizationHelper.GetIdText(context.column_alias()
                    ?.id());
                parentContext.Alias = alias!;
            }

            base.ExitAs_column_alias(context);
        }

        public override void ExitFull_column_name(TSqlParser.Full_column_nameContext context)
        {
            // Names are recorded only while a select element is innermost; names elsewhere in the
            // statement, where a statement scope is on top, are not recorded.
            if (_context.TryPeakFor(out ColumnContext? columnContext))
            {
                var tableSourceName = TSqlNormalizationHelper.GetIdText(context.tablename);
                var columnName = TSqlNormalizationHelper.GetIdText(context.column_name);

                columnContext.TableReferences.Add(new(tableSourceName!, columnName!));
            }

            base.ExitFull_column_name(context);
        }

        public override void EnterSql_union(TSqlParser.Sql_unionContext context)
        {
            // A UNION gets a scope of its own, which the queries it combines fill, and it resolves
            // once on exit.
            _context.Push(new SelectStatementContext());
            base.EnterSql_union(context);
        }

        public override void ExitSql_union(TSqlParser.Sql_unionContext context)
        {
            if (_context.TryPopFor(out SelectStatementContext? selectStatementContext))
            {
                var columnReferences = ResolveColumnReferences(selectStatementContext).ToList();
                _constructs.Add(new ReadStatementConstruct(columnReferences));
            }

            base.ExitSql_union(context);
        }

        private static IEnumerable<ReadColumnReference> ResolveColumnReferences(SelectStatementContext context)
        {
            // Each tuple is (alias or table name, table name, schema).
            var finalTableSources = new List<(string, string?, string?)>();
            // Each tuple is (derived alias, inner column alias, inner table column, inner table
            // name, inner schema), one per reference the derived table resolves.
            var derivedTableSources = new List<(string, string?, string, string?, string?)>();
            foreach (var tableSource in context.TableSources)
            {
                if (tableSource is FinalTableSource finalTableSource)
                {
                    // A table without alias is matched by its own name, so FROM dbo.Users gives
                    // (Users, Users, dbo).
                    finalTableSources.Add((finalTableSource.Alias ?? finalTableSource.Name, finalTableSource.Name, finalTableSource.Schema));
                }

                if (tableSource is DerivedTableSource derivedTableSource)
                {
                    // Recursion resolves the inner scope first, so nested derived tables flatten
                    // down to real tables at every level.
                    foreach (var columnReference in ResolveColumnReferences(derivedTableSource.SelectStatementContext)
                                 .ToList())
                    {
                        derivedTableSources.Add((derivedTableSource.Alias!, columnReference.ColumnAlias, columnReference.TableColumn, columnReference.TableName, columnReference.TableSchema));
                    }
                }
            }

            foreach (var column in context.Columns)
            {
                foreach (var tableSourceReference in column.TableSourceReferences)
                {
                    var columnAlias = column.Alias;
                    // An element with one reference and no alias takes the column's name; an
                    // element with several references and no alias keeps a null alias.
                    if (columnAlias == null && column.TableSourceReferences.Count == 1)
                    {
                        columnAlias = tableSourceReference.ColumnName;
                    }

                    // FirstOrDefault on a value tuple returns an all-null tuple when nothing
                    // matches, which the null test below detects.
                    var finalTableSource = finalTableSources
                        .FirstOrDefault(x => x.Item1 == tableSourceReference.TableSourceName);
                    
                    // For SELECT u.name AS n FROM dbo.Users u, the reference (u, name) matches (u,
                    // Users, dbo) and yields index 0, alias n, table Users, schema dbo, column
                    // name.
                    if (finalTableSource.Item1 != null || finalTableSource.Item2 != null || finalTableSource.Item3 != null)
                    {
                        yield return new ReadColumnReference(
                            column.Index,
                            columnAlias!,
                            finalTableSource.Item2!,
                            finalTableSource.Item3,
                            tableSourceReference.ColumnName
                        );
                        continue;
                    }

                    // An unqualified column with exactly one named table is assigned to that
                    // table, as in SELECT name FROM Users.
                    if (finalTableSources.Count == 1 && tableSourceReference.TableSourceName == null)
                    {
                        var newFinalTableSource = finalTableSources.Single();
                        yield return new ReadColumnReference(
                            column.Index,
                            columnAlias!,
                            newFinalTableSource.Item2!,
                            newFinalTableSource.Item3,
                            tableSourceReference.ColumnName
                        );
                        continue;
                    }

                    // A derived column is matched by its inner alias, either under the derived
                    // table's alias or unqualified when the statement has a single FROM item. For
                    // SELECT d.x FROM (SELECT t.a AS x FROM t) d the tuple (d, x, a, t, null)
                    // matches and yields alias x, table t, column a.
                    var derivedTableSource = derivedTableSources.FirstOrDefault(x => 
                        x.Item2 != null 
                        && x.Item2 == tableSourceReference.ColumnName
                        && (x.Item1 == tableSourceReference.TableSourceName
                            || (tableSourceReference.TableSourceName == null && context.TableSources.Count == 1)));
                    // When no rule matches, nothing is yielded, so the reference is dropped.
                    if (derivedTableSource.Item1 != null || derivedTableSource.Item2 != null || derivedTableSource.Item3 != null
                        || derivedTableSource.Item4 != null || derivedTableSource.Item5 != null)
                    {
                        yield return new ReadColumnReference(
                            column.Index,
                            columnAlias!,
                            derivedTableSource.Item4!,
                            derivedTableSource.Item5,
                            derivedTableSource.Item3
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live collection, so a call made before the walk finishes sees only the
        /// statements closed so far.
        /// </summary>
        public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs() => _constructs;
    }
}
