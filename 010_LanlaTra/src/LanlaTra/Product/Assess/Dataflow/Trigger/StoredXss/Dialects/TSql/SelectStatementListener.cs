using System.Collections.Generic;
using System.Linq;

using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;

using static Telrario.Antlr.Grammars.TSql.TSqlParser;

#nullable disable

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects.TSql
{
	/// <summary>
	/// Tracks column references from SELECT statements by the column name and source, ignoring the source name when the source is not clear.
	/// </summary>
	public class SelectStatementListener : TSqlParserBaseListener, IStoredXssSqlListener
	{
		/// <summary>
		/// Constructs that are created from resolving tracked information.
		/// </summary>
		private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();

		/// <summary>
		/// Stack to track current query state, allowing nesting.
		/// </summary>
		private readonly Stack<object> _context = new();

		/// <summary>
		/// Symbol representing the normalized text of a star.
		/// </summary>
		private const string Splat = "*";

		/// <inheritdoc/>
		public override void EnterSelect_statement_standalone(Select_statement_standaloneContext context)
		{
			_context.Push(new SelectStatementContext());

			base.EnterSelect_statement_standalone(context);
		}

		/// <inheritdoc/>
		public override void ExitSelect_statement_standalone(Select_statement_standaloneContext context)
		{
			// A top-level SELECT emits its construct only if its own context is on top. Any
			// nesting mismatch leaves the stack intact and emits nothing.
			if (_context.TryPopFor(out SelectStatementContext selectStatementContext))
			{
				var readColumnReferences = ResolveColumnReferences(selectStatementContext).ToList();

				_constructs.Add(new ReadStatementConstruct(readColumnReferences));
			}

			base.ExitSelect_statement_standalone(context);
		}

		/// <inheritdoc/>
		public override void EnterDerived_table(Derived_tableContext context)
		{
			_context.Push(new SelectStatementContext());

			base.EnterDerived_table(context);
		}

		/// <inheritdoc/>
		public override void ExitDerived_table(Derived_tableContext context)
		{
			// The derived table is attached to the enclosing SELECT only when one is on the stack
			// and the subquery sits directly in a FROM item. Otherwise its context is popped and
			// dropped.
			if (_context.TryPopFor(out SelectStatementContext selectStatementContext)
			    && _context.TryPeakFor(out SelectStatementContext parentContext)
			    && context.Parent is Table_source_itemContext { } table_source_itemContext)
			{
				// A derived table without an alias gets a null alias, so only unqualified
				// references can reach its columns.
				var tableSourceName = TSqlNormalizationHelper.GetIdText(table_source_itemContext.as_table_alias()?.table_alias()?.id());

				parentContext.TableSources.Add(new DerivedTableSource(tableSourceName, selectStatementContext));
			}

			base.ExitDerived_table(context);
		}

		/// <inheritdoc/>
		public override void EnterSubquery(SubqueryContext context)
		{
			// A subquery outside a derived table gets its own select context, so its columns and
			// tables stay apart from the enclosing statement.
			if (context.Parent is not Derived_tableContext)
			{
				_context.Push(new SelectStatementContext());
			}

			base.EnterSubquery(context);
		}

		/// <inheritdoc/>
		public override void ExitSubquery(SubqueryContext context)
		{
			if (context.Parent is not Derived_tableContext)
			{
				_context.TryPopFor(out SelectStatementContext _);
			}

			base.ExitSubquery(context);
		}

		/// <inheritdoc/>
		public override void ExitTable_name_with_hint(Table_name_with_hintContext context)
		{
			// Table names are recorded on exit, after any nested nodes have popped their contexts,
			// so the peek finds the SELECT that owns this FROM item.
			if (_context.TryPeakFor(out SelectStatementContext parentContext)
			    && context.Parent is Table_source_itemContext table_source_itemContext)
			{
				var name = TSqlNormalizationHelper.GetIdText(context.table_name()?.table);
				var schema = TSqlNormalizationHelper.GetIdText(context.table_name()?.schema);
				var alias = TSqlNormalizationHelper.GetIdText(table_source_itemContext.as_table_alias()?.table_alias()?.id());

				// An empty table name adds no source, which keeps the all-null tuple meaning "no
				// match" during resolution.
				if (name is not null)
				{
					parentContext.TableSources.Add(new FinalTableSource(alias, name, schema));
				}
			}

			base.ExitTable_name_with_hint(context);
		}

		/// <inheritdoc/>
		public override void EnterSelect_list(Select_listContext context)
		{
			_context.Push(new ColumnListContext());

			base.EnterSelect_list(context);
		}

		/// <inheritdoc/>
		public override void ExitSelect_list(Select_listContext context)
		{
			// The column list is merged into the nearest SELECT context. For a union, every
			// branch's select list lands in the same context, so column indexes from different
			// branches overlap.
			if (_context.TryPopFor(out ColumnListContext columnListContext)
			    && _context.TryPeakFor(out SelectStatementContext selectStatementContext))
			{
				foreach (var column in columnListContext.Columns)
				{
					selectStatementContext.Columns.Add(column);
				}
			}

			base.ExitSelect_list(context);
		}

		/// <inheritdoc/>
		public override void EnterSelect_list_elem(Select_list_elemContext context)
		{
			_context.Push(new ColumnContext());

			base.EnterSelect_list_elem(context);
		}

		/// <inheritdoc/>
		public override void ExitSelect_list_elem(Select_list_elemContext context)
		{
			if (_context.TryPopFor(out ColumnContext columnContext)
			    && _context.TryPeakFor(out ColumnListContext columnListContext))
			{
				// The index is the column's position in this select list, counted from zero.
				// Nested subqueries push their own list and start again at zero.
				var column = new Column(columnContext.TableReferences, columnContext.Alias, columnListContext.LastIndex);

				columnListContext.Columns.Add(column);

				columnListContext.LastIndex++;
			}

			base.ExitSelect_list_elem(context);
		}

		/// <inheritdoc/>
		public override void ExitAs_column_alias(As_column_aliasContext context)
		{
			// Aliases apply only while a select-list element is the innermost context. An alias
			// inside a nested subquery attaches to that subquery's own element instead.
			if (_context.TryPeakFor(out ColumnContext columnContext))
			{
				var normalized = TSqlNormalizationHelper.GetIdText(context.column_alias()?.id());

				columnContext.Alias = normalized;
			}

			base.ExitAs_column_alias(context);
		}

		/// <inheritdoc/>
		public override void ExitFull_column_name(Full_column_nameContext context)
		{
			// Every column reference inside an element is collected, including ones inside
			// function calls or expressions, because each can carry stored data into the output.
			if (_context.TryPeakFor(out ColumnContext columnContext))
			{
				var tableReference = TSqlNormalizationHelper.GetIdText(context.tablename);
				var columnReference = TSqlNormalizationHelper.GetIdText(context.column_name);

				columnContext.TableReferences.Add(new TableSourceReference(tableReference, columnReference));
			}

			base.ExitFull_column_name(context);
		}

		/// <inheritdoc/>
		public override void ExitAsterisk(AsteriskContext context)
		{
			if (_context.TryPeakFor(out ColumnContext columnContext))
			{
				var tableReference = TSqlNormalizationHelper.GetIdText(context.table_name()?.table);

				var columnReference = TSqlNormalizationHelper.GetIdText(context.STAR());

				columnContext.TableReferences.Add(new TableSourceReference(tableReference, columnReference));
			}

			base.ExitAsterisk(context);
		}

		/// <inheritdoc/>
		public override void EnterSql_union(Sql_unionContext context)
		{
			_context.Push(new SelectStatementContext());

			base.EnterSql_union(context);
		}

		/// <inheritdoc/>
		public override void ExitSql_union(Sql_unionContext context)
		{
			// A union is resolved as a single construct over all its branches' columns and tables.
			if (_context.TryPopFor(out SelectStatementContext selectStatementContext))
			{
				var readColumnReferences = ResolveColumnReferences(selectStatementContext).ToList();

				_constructs.Add(new ReadStatementConstruct(readColumnReferences));
			}

			base.ExitSql_union(context);
		}

		/// <inheritdoc/>
		public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
		{
			return _constructs;
		}

		/// <summary>
		/// Creates <see cref="ReadColumnReference"/> objects which represent the table columns read by the select statement.
		/// </summary>
		/// <param name="context">Tracked context information.</param>
		/// <returns>Sequence of <see cref="ReadColumnReference"/> objects.</returns>
		private static IEnumerable<ReadColumnReference> ResolveColumnReferences(SelectStatementContext context)
		{
			// Resolution flattens every table source into tuples first, so lookups below work on
			// aliases only. Derived tables are resolved recursively here, which is why inner
			// references are never emitted as their own construct.
			List<(string TableSourceAlias, string TableSourceName, string TableSourceSchema)> finalTableSources = new();

			List<(string TableSourceAlias, string? ColumnAlias, string TableColumn, string TableName, string TableSchema)> derivedTableSources = new();

			foreach (var tableSource in context.TableSources)
			{
				switch (tableSource)
				{
					case FinalTableSource finalTableSource:
					{
						// References use the alias when there is one. Once a table is aliased,
						// qualifying a column with the bare table name no longer matches.
						var tableSourceName = finalTableSource.Alias ?? finalTableSource.Name;

						finalTableSources.Add((tableSourceName, finalTableSource.Name, finalTableSource.Schema));

						break;
					}

					case DerivedTableSource derivedTableSource:
					{
						var tableReferences = ResolveColumnReferences(derivedTableSource.SelectStatementContext).ToList();

						foreach (var tableReference in tableReferences)
						{
							derivedTableSources.Add((derivedTableSource.Alias, tableReference.ColumnAlias, tableReference.TableColumn, tableReference.TableName, tableReference.TableSchema));
						}

						break;
					}

					default: continue;
				}
			}

			foreach (var column in context.Columns)
			{
				foreach (var tableSourceReference in column.TableSourceReferences)
				{
					// A star keeps "*" as its column name, so consumers must treat it as every
					// column of the source rather than a real column.
					var isStar = tableSourceReference.ColumnName == Splat;

					string? alias = column.Alias;

					// A bare single column with no AS keeps its own name as the output alias, so
					// enclosing queries can look it up. Expressions that mix several columns, and
					// stars, stay unaliased. For example, "a + b" has two references and gets no
					// alias.
					if (alias is null && column.TableSourceReferences.Count == 1 && !isStar)
					{
						alias = tableSourceReference.ColumnName;
					}

					// A tuple list's FirstOrDefault yields a tuple of nulls when nothing matches,
					// so the all-null pattern on the next check means "no match", not a real
					// entry.
					var finalSource = finalTableSources.FirstOrDefault(x => x.TableSourceAlias == tableSourceReference.TableSourceName);

					if (finalSource is not (null, null, null))
					{
						yield return new ReadColumnReference(column.Index, alias, finalSource.TableSourceName, finalSource.TableSourceSchema, tableSourceReference.ColumnName, isStar);
					}

					// An unqualified column with exactly one named table in FROM is attributed to
					// that table. With two or more named tables the source is ambiguous and this
					// branch emits nothing. This can also emit a second reference for the same
					// column when the qualified lookup above already matched.
					if (finalTableSources.Count is 1 && tableSourceReference.TableSourceName is null)
					{
						var singleSource = finalTableSources.Single();

						yield return new ReadColumnReference(column.Index, alias, singleSource.TableSourceName, singleSource.TableSourceSchema, tableSourceReference.ColumnName, isStar);
					}

					// A qualified reference into a subquery matches only by the inner column's
					// output alias, so an inner column that has no alias and is not a bare single
					// column can never be traced outward.
					var derivedSource = derivedTableSources.FirstOrDefault(x => x.ColumnAlias is not null
					                                                            && x.ColumnAlias == tableSourceReference.ColumnName
					                                                            && x.TableSourceAlias == tableSourceReference.TableSourceName);

					if (derivedSource is not (null, null, null, null, null))
					{
						yield return new ReadColumnReference(column.Index, alias, derivedSource.TableName, derivedSource.TableSchema, derivedSource.TableColumn, isStar);
					}

					// Unqualified references are matched against any subquery's aliased output
					// column, taking the first match in FROM order. For example, "SELECT x FROM
					// (SELECT a AS x FROM t) s" resolves x to t.a.
					var unqualifiedDerivedSource = derivedTableSources.FirstOrDefault(x => x.ColumnAlias is not null
					                                                                      && x.ColumnAlias == tableSourceReference.ColumnName
					                                                                      && tableSourceReference.TableSourceName is null);

					if (unqualifiedDerivedSource is not (null, null, null, null, null))
					{
						yield return new ReadColumnReference(column.Index, alias, unqualifiedDerivedSource.TableName, unqualifiedDerivedSource.TableSchema, unqualifiedDerivedSource.TableColumn, isStar);
					}
				}
			}
		}

		/// <summary>
		/// Tracks the columns and table sources of a select statement.
		/// </summary>
		private class SelectStatementContext
		{
			/// <summary>
			/// Gets the columns of the select list.
			/// </summary>
			public IList<Column> Columns { get; } = new List<Column>();

			/// <summary>
			/// Gets the table sources the columns are selected from.
			/// </summary>
			public IList<TableSource> TableSources { get; } = new List<TableSource>();
		}

		/// <summary>
		/// Tracks table source (table alias, CTE alias) information.
		/// </summary>
		/// <param name="Alias">Alias of the table source.</param>
		private record TableSource(string Alias);

		/// <summary>
		/// Tracks subquery table source information.
		/// </summary>
		/// <param name="Alias">Alias of the subquery.</param>
		/// <param name="SelectStatementContext">Select statement information within the subquery.</param>
		private record DerivedTableSource(string Alias, SelectStatementContext SelectStatementContext) : TableSource(Alias);

		/// <summary>
		/// Tracks a named table source.
		/// </summary>
		/// <param name="Alias">Alias of the table source.</param>
		/// <param name="Name">Name of the table source.</param>
		/// <param name="Schema">Schema of the table source.</param>
		private record FinalTableSource(string Alias, string Name, string Schema) : TableSource(Alias);

		/// <summary>
		/// Tracks column information like aliases and table source references for select statement constructs.
		/// Also tracks starting index for the select list to appropriately track columns in larger queries.
		/// </summary>
		private class ColumnListContext
		{
			/// <summary>
			/// Gets or sets the current lastly seen index of a column.
			/// This is needed because unaliased column names are expected to be at the index of when they are asserted.
			/// </summary>
			public int LastIndex { get; set; }

			/// <summary>
			/// Gets a collection that stores the stored parameters.
			/// When the constructs are resolved, these objects will be examined and create a <see cref="ReadColumnReference"/> output for each column.
			/// </summary>
			public IList<Column> Columns { get; } = new List<Column>();
		}

		/// <summary>
		/// Tracks column information like aliases and table source references for select statement constructs.
		/// </summary>
		private class ColumnContext
		{
			/// <summary>
			/// Gets or sets the user-defined alias for the column.
			/// </summary>
			public string Alias { get; set; }

			/// <summary>
			/// Gets a collection that stores the stored parameters.
			/// When the constructs are resolved, these objects will be examined and correspond to which objects are expected in the select list construct databases.
			/// </summary>
			public IList<TableSourceReference> TableReferences { get; } = new List<TableSourceReference>();
		}

		/// <summary>
		/// Tracks column information like aliases and table source references for select statement constructs.
		/// </summary>
		/// <param name="TableSourceReferences">List of candidate stored parameters contained within this column.</param>
		/// <param name="Alias">Enforced alias for this candidate column, if any.</param>
		/// <param name="Index">Index to associate during tracking, this is resolved when the construct is output to annotate a place of reflection in the observed file.</param>
		private record Column(IList<TableSourceReference> TableSourceReferences, string? Alias, int Index);

		/// <summary>
		/// Tracks column and table source information like aliases and arbitrary stored parameters referenced by SELECT statements.
		/// </summary>
		/// <param name="TableSourceName">Alias of the table source referenced.</param>
		/// <param name="ColumnName">Name of the column referenced.</param>
		private record TableSourceReference(string? TableSourceName, string ColumnName);
	}
}
