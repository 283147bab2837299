/*
 * Walks a T-SQL parse tree as an ANTLR listener and turns each standalone SELECT or UNION into a
 * ReadStatementConstruct that lists which table columns feed each output position. Enter callbacks
 * push context objects onto one shared stack, and exit callbacks pop them and pass their contents
 * to the context beneath. Column references and aliases fill a ColumnContext, finished columns
 * gather in a ColumnListContext, and those columns plus FROM-clause tables and derived tables land
 * in a SelectStatementContext. When a statement closes, ResolveColumnReferences matches its
 * columns against its table sources, recursing into derived tables. The result is appended to the
 * constructs that ResolveConstructs returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using Antlr4.Runtime.Tree;

using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects.TSql;

public class SelectStatementListener : Telrario.Antlr.Grammars.TSql.TSqlParserBaseListener, IStoredXssSqlListener
{
#region Fields

	/// <summary>
	/// The list of constructs that are being resolved from the input.
	/// </summary>
	private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();

	/// <summary>
	/// The stack of contexts used to resolve the various constructs.
	/// </summary>
	private readonly Stack<object> _context = new();

	/// <summary>
	/// The splat character defined as a constant.
	/// </summary>
	private const string Splat = "*";

#endregion

#region Select Statement Parsing

	/// <inheritdoc />
	public override void EnterSelect_statement_standalone(
		Telrario.Antlr.Grammars.TSql.TSqlParser.Select_statement_standaloneContext context)
	{
		// Each standalone SELECT opens a fresh select context. The table, derived-table and
		// select-list callbacks below add into the select context they find on the stack, so this
		// one gathers this statement's parts.
		_context.Push(new SelectStatementContext());

		base.EnterSelect_statement_standalone(context);
	}

	/// <inheritdoc />
	public override void ExitSelect_statement_standalone(
		Telrario.Antlr.Grammars.TSql.TSqlParser.Select_statement_standaloneContext context)
	{
		// A construct is built only when TryPopFor yields a SelectStatementContext. The popped
		// context holds every column and table source gathered since the matching enter call.
		if (_context.TryPopFor<SelectStatementContext>(out var selectContext))
		{
			// ToList runs the lazy iterator once, so the construct keeps a fixed list rather than
			// an enumeration that would resolve again on each read.
			var columnReferences = ResolveColumnReferences(selectContext).ToList();

			// Constructs are appended in the order their statements close.
			_constructs.Add(new ReadStatementConstruct(columnReferences));
		}

		base.ExitSelect_statement_standalone(context);
	}

#endregion

#region Derived Table Parsing

	/// <inheritdoc />
	public override void EnterDerived_table(Telrario.Antlr.Grammars.TSql.TSqlParser.Derived_tableContext context)
	{
		// A derived table gets its own select context so that its inner columns and tables are
		// resolved apart from the outer query and can later be reached through the derived table's
		// alias.
		_context.Push(new SelectStatementContext());

		base.EnterDerived_table(context);
	}

	/// <inheritdoc />
	public override void ExitDerived_table(Telrario.Antlr.Grammars.TSql.TSqlParser.Derived_tableContext context)
	{
		// The inner context is popped first, so TryPeakFor below then reaches the enclosing
		// statement's context, which takes the derived table as one of its sources.
		if (_context.TryPopFor<SelectStatementContext>(out var selectContext))
		{
			if (_context.TryPeakFor<SelectStatementContext>(out var rootContext))
			{
				// A derived table is recorded only when it sits directly in a table source item,
				// because that parent carries the optional alias; otherwise the popped inner
				// context is dropped.
				if (context.Parent is Telrario.Antlr.Grammars.TSql.TSqlParser.Table_source_itemContext parent)
				{
					// Walks the optional AS clause down to its identifier; if any step is missing,
					// alias stays null.
					var alias = parent.as_table_alias() is { } aliasContext
						? aliasContext.table_alias() is { } tableAlias
							? tableAlias.id()
							: null
						: null;
					// The source keeps the whole inner context rather than resolved references, so
					// the inner query is resolved only when the outer statement closes.
					var source = new DerivedTableSource(alias.GetIdText(), selectContext);

					rootContext.TableSources.Add(source);
				}
			}
		}

		base.ExitDerived_table(context);
	}

	/// <inheritdoc />
	public override void EnterSubquery(Telrario.Antlr.Grammars.TSql.TSqlParser.SubqueryContext context)
	{
		// A subquery outside a derived table gets its own select context, so its columns and
		// tables stay apart from the enclosing statement.
		if (context.Parent is not Telrario.Antlr.Grammars.TSql.TSqlParser.Derived_tableContext)
		{
			_context.Push(new SelectStatementContext());
		}

		base.EnterSubquery(context);
	}

	/// <inheritdoc />
	public override void ExitSubquery(Telrario.Antlr.Grammars.TSql.TSqlParser.SubqueryContext context)
	{
		// Mirrors the test in EnterSubquery: a subquery directly inside a derived table pushed
		// nothing, so popping here would remove the derived table's own context.
		if (context.Parent is not Telrario.Antlr.Grammars.TSql.TSqlParser.Derived_tableContext)
		{
			// The popped context is discarded, so columns read only inside such a subquery produce
			// no construct of their own.
			_context.TryPopFor<SelectStatementContext>(out _);
		}

		base.ExitSubquery(context);
	}

#endregion

#region Table Reference Parsing

	/// <inheritdoc />
	public override void ExitTable_name_with_hint(Telrario.Antlr.Grammars.TSql.TSqlParser.Table_name_with_hintContext context)
	{
		// A named table becomes a FinalTableSource of the select context that TryPeakFor yields.
		if (_context.TryPeakFor<SelectStatementContext>(out var rootContext))
		{
			// Only tables listed as a table source item are recorded, and that parent node also
			// supplies the alias.
			if (context.Parent is Telrario.Antlr.Grammars.TSql.TSqlParser.Table_source_itemContext parent)
			{
				// The table and schema parts both come from the same optional table_name node; the
				// null-conditional keeps a missing node from throwing.
				var name = context.table_name()?.table;
				var tableName = name.GetIdText();

				var schemaName = (context.table_name()
				                        ?.schema).GetIdText();

				var alias = parent.as_table_alias() is { } aliasContext
					? aliasContext.table_alias() is { } tableAliasContext
						? tableAliasContext.id()
						: null
					: null;
				var tableAlias = alias.GetIdText();

				// Without a table name there is nothing to match columns against, so no source is
				// added. As a result, every recorded FinalTableSource has a Name, which gives
				// ResolveColumnReferences a non-null key from Alias ?? Name.
				if (tableName is not null)
				{
					// For FROM dbo.Users AS u this records Alias u, Name Users and Schema dbo.
					var source = new FinalTableSource(tableAlias, tableName, schemaName);

					rootContext.TableSources.Add(source);
				}
			}
		}

		base.ExitTable_name_with_hint(context);
	}

#endregion

#region Column List Parsing

	/// <inheritdoc />
	public override void EnterSelect_list(Telrario.Antlr.Grammars.TSql.TSqlParser.Select_listContext context)
	{
		// The columns of this select list gather here first and move to the statement context only
		// when the list closes, so each element can be numbered by its position in the list.
		_context.Push(new ColumnListContext());

		base.EnterSelect_list(context);
	}

	/// <inheritdoc />
	public override void ExitSelect_list(Telrario.Antlr.Grammars.TSql.TSqlParser.Select_listContext context)
	{
		// After the list context is popped, the enclosing select context should be the next one
		// down. If TryPeakFor yields none, the gathered columns are dropped.
		if (_context.TryPopFor<ColumnListContext>(out var columnListContext))
		{
			if (_context.TryPeakFor<SelectStatementContext>(out var rootContext))
			{
				foreach (var column in columnListContext.Columns)
				{
					rootContext.Columns.Add(column);
				}
			}
		}

		base.ExitSelect_list(context);
	}

#endregion

#region Column List Element Parsing

	/// <inheritdoc />
	public override void EnterSelect_list_elem(Telrario.Antlr.Grammars.TSql.TSqlParser.Select_list_elemContext context)
	{
		// Each select list element gets its own context, so the column references and the alias
		// found inside it are attributed to this element alone.
		_context.Push(new ColumnContext());

		base.EnterSelect_list_elem(context);
	}

	/// <inheritdoc />
	public override void ExitSelect_list_elem(Telrario.Antlr.Grammars.TSql.TSqlParser.Select_list_elemContext context)
	{
		// A finished element becomes a Column numbered by the list's LastIndex. For SELECT a, b +
		// c AS x, the first element gets index 0 with one reference and no alias, and the second
		// gets index 1 with references b and c and alias x.
		if (_context.TryPopFor<ColumnContext>(out var columnContext))
		{
			if (_context.TryPeakFor<ColumnListContext>(out var columnListContext))
			{
				// The Column takes the same TableReferences list instance that the ColumnContext
				// filled; no copy is made.
				var output = new Column(columnContext.TableReferences,
				                        columnContext.Alias,
				                        columnListContext.LastIndex);

				columnListContext.Columns.Add(output);

				// LastIndex is incremented only when a column is actually added, so indexes stay
				// dense and zero-based within this list.
				columnListContext.LastIndex++;
			}
		}

		base.ExitSelect_list_elem(context);
	}

	/// <inheritdoc />
	public override void ExitAs_column_alias(Telrario.Antlr.Grammars.TSql.TSqlParser.As_column_aliasContext context)
	{
		// The alias is stored on the element context that TryPeakFor yields; a second alias for
		// the same element would overwrite the first.
		if (_context.TryPeakFor<ColumnContext>(out var columnContext))
		{
			var columnAlias = context.column_alias() is { } alias
				? alias.id()
				: null;
			var columnAliasName = columnAlias.GetIdText();

			columnContext.Alias = columnAliasName;
		}

		base.ExitAs_column_alias(context);
	}

#endregion

#region Fully Qualified Column Name Parsing

	/// <inheritdoc />
	public override void ExitFull_column_name(Telrario.Antlr.Grammars.TSql.TSqlParser.Full_column_nameContext context)
	{
		// Every qualified or bare column name inside the element adds a reference, so an
		// expression such as a + t.b adds two.
		if (_context.TryPeakFor<ColumnContext>(out var columnContext))
		{
			// tablename is the qualifier, either a table name or an alias. For a bare column this
			// node is absent, and ResolveColumnReferences then treats the reference as
			// unqualified.
			var tablename = context.tablename.GetIdText();
			var columnname = context.column_name.GetIdText();

			columnContext.TableReferences.Add(new TableSourceReference(tablename, columnname));
		}

		base.ExitFull_column_name(context);
	}

#endregion

#region Permitted Star-of-Wildcard Parsing

	/// <inheritdoc />
	public override void ExitAsterisk(Telrario.Antlr.Grammars.TSql.TSqlParser.AsteriskContext context)
	{
		// A wildcard is recorded as an ordinary reference whose column name is the star token's
		// text. ResolveColumnReferences then flags references named Splat as wildcards.
		if (_context.TryPeakFor<ColumnContext>(out var columnContext))
		{
			// For t.* the table part is t; for a bare * there is no table_name node, and the table
			// part is null before GetIdText.
			var tableAlias = context.table_name() is { } tableName
				? tableName.table
				: null;
			var tableAliasName = tableAlias.GetIdText();
			var splatName = context.STAR()
			                       .GetIdText();

			columnContext.TableReferences.Add(new TableSourceReference(tableAliasName, splatName));
		}

		base.ExitAsterisk(context);
	}

#endregion

#region Struct Types

	/// <summary>
	/// Holds one SELECT's output columns and its table sources. Derived tables nest further
	/// instances through DerivedTableSource.
	/// </summary>
	private class SelectStatementContext
	{
		public IList<Column> Columns { get; } = new List<Column>();
		/// <summary>
		/// Entries are added in FROM-clause order, and that order decides which entry
		/// FirstOrDefault picks during resolution. Only FinalTableSource and DerivedTableSource
		/// entries are read there.
		/// </summary>
		public IList<TableSource> TableSources { get; } = new List<TableSource>();
	}

	/// <summary>
	/// Base type for named and derived tables, with value equality keyed on the runtime type and
	/// Alias.
	/// </summary>
	private class TableSource : IEquatable<TableSource>
	{
	#region Constructors

		public TableSource(string Alias)
		{
			this.Alias = Alias;
		}

	#endregion

	#region Public Properties

		public string Alias { get; init; }

	#endregion

	#region Default Struct Members

		/// <summary>
		/// Produces text such as TableSource { Alias = u }, with derived types adding their own
		/// fields through PrintMembers.
		/// </summary>
		public override string ToString()
		{
			StringBuilder builder = new();

			builder.Append("TableSource");
			builder.Append(" { ");

			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}

			builder.Append('}');

			return builder.ToString();
		}

		protected virtual bool PrintMembers(StringBuilder builder)
		{
			// Throws InsufficientExecutionStackException instead of overflowing the stack if
			// printing recurses too deeply.
			RuntimeHelpers.EnsureSufficientExecutionStack();

			builder.Append("Alias = ");
			builder.Append(Alias);

			return true;
		}

		public static bool operator!=(TableSource left, TableSource right)
		{
			return !(left == right);
		}

		/// <summary>
		/// Two nulls are equal, and a null left side with a non-null right side is unequal. In
		/// every other case Equals decides.
		/// </summary>
		public static bool operator==(TableSource left, TableSource right)
		{
			if (ReferenceEquals(left, right))
			{
				return true;
			}

			if (left is null)
			{
				return false;
			}

			return left.Equals(right);
		}

		/// <summary>
		/// Combines the same two fields that Equals compares, so equal instances hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
				   EqualityComparer<string>.Default.GetHashCode(Alias);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as TableSource);
		}

		/// <summary>
		/// Comparing EqualityContract keeps a base TableSource from equalling a derived one that
		/// has the same Alias.
		/// </summary>
		public virtual bool Equals(TableSource other)
		{
			if (ReferenceEquals(this, other))
			{
				return true;
			}

			if (other is null || EqualityContract != other.EqualityContract)
			{
				return false;
			}

			return EqualityComparer<string>.Default.Equals(Alias, other.Alias);
		}

		/// <summary>
		/// The copy is shallow: it shares every field value with the original.
		/// </summary>
		public virtual TableSource Clone()
		{
			return new TableSource(this);
		}

		protected TableSource(TableSource original)
		{
			Alias = original.Alias;
		}

	#endregion

		public void Deconstruct(out string Alias)
		{
			Alias = this.Alias;
		}

		/// <summary>
		/// Each derived type overrides this so that Equals and GetHashCode tell runtime types
		/// apart.
		/// </summary>
		protected virtual Type EqualityContract => typeof(TableSource);
	}

	/// <summary>
	/// Table source for a subquery in FROM. It keeps the inner select context for later resolution.
	/// </summary>
	private class DerivedTableSource : TableSource, IEquatable<DerivedTableSource>
	{
	#region Constructors

		public DerivedTableSource(string Alias, SelectStatementContext SelectStatementContext) : base(Alias)
		{
			this.SelectStatementContext = SelectStatementContext;
		}

	#endregion

	#region Public Properties

		public SelectStatementContext SelectStatementContext { get; init; }

	#endregion

	#region Default Struct Members

		public override string ToString()
		{
			StringBuilder builder = new();

			builder.Append("DerivedTableSource");
			builder.Append(" { ");

			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}

			builder.Append('}');

			return builder.ToString();
		}

		/// <summary>
		/// Base members print first, followed by a comma and the inner context.
		/// SelectStatementContext has no ToString override, so it prints as its type name.
		/// </summary>
		protected override bool PrintMembers(StringBuilder builder)
		{
			if (base.PrintMembers(builder))
			{
				builder.Append(", ");
			}

			builder.Append("SelectStatementContext = ");
			builder.Append(SelectStatementContext);

			return true;
		}

		public static bool operator!=(DerivedTableSource left, DerivedTableSource right)
		{
			return !(left == right);
		}

		public static bool operator==(DerivedTableSource left, DerivedTableSource right)
		{
			if (ReferenceEquals(left, right))
			{
				return true;
			}

			if (left is null)
			{
				return false;
			}

			return left.Equals(right);
		}

		/// <summary>
		/// The inner context hashes by reference, since SelectStatementContext defines no equality
		/// of its own.
		/// </summary>
		public override int GetHashCode()
		{
			return (base.GetHashCode() * -1521134295) +
				EqualityComparer<SelectStatementContext>.Default.GetHashCode(SelectStatementContext);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as DerivedTableSource);
		}

		/// <summary>
		/// Routes the call through the object overload, so a DerivedTableSource compared as a
		/// TableSource still checks its inner context.
		/// </summary>
		public sealed override bool Equals(TableSource other)
		{
			return Equals((object)other);
		}

		public virtual bool Equals(DerivedTableSource other)
		{
			if (ReferenceEquals(this, other))
			{
				return true;
			}

			// base.Equals checks for null and the runtime type first; the inner context is then
			// compared by reference.
			return base.Equals((TableSource)other) &&
				   EqualityComparer<SelectStatementContext>.Default.Equals(SelectStatementContext,
				                                                           other.SelectStatementContext);
		}

		public override TableSource Clone()
		{
			return new DerivedTableSource(this);
		}

		/// <summary>
		/// The copy shares the same inner context instance as the original.
		/// </summary>
		protected DerivedTableSource(DerivedTableSource original) : base(original)
		{
			SelectStatementContext = original.SelectStatementContext;
		}

	#endregion

		public void Deconstruct(out string Alias, out SelectStatementContext SelectStatementContext)
		{
			Alias = this.Alias;
			SelectStatementContext = this.SelectStatementContext;
		}

		protected override Type EqualityContract => typeof(DerivedTableSource);
	}

	/// <summary>
	/// Table source for a named table, holding its name and optional schema alongside the inherited
	/// alias.
	/// </summary>
	private class FinalTableSource : TableSource, IEquatable<FinalTableSource>
	{
	#region Constructors

		public FinalTableSource(string Alias, string Name, string Schema) : base(Alias)
		{
			this.Name = Name;
			this.Schema = Schema;
		}

	#endregion

	#region Public Properties

		public string Name { get; init; }
		public string Schema { get; init; }

	#endregion

	#region Default Struct Members

		public override string ToString()
		{
			StringBuilder builder = new();

			builder.Append("FinalTableSource");
			builder.Append(" { ");

			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}

			builder.Append('}');

			return builder.ToString();
		}

		protected override bool PrintMembers(StringBuilder builder)
		{
			if (base.PrintMembers(builder))
			{
				builder.Append(", ");
			}

			builder.Append("Name = ");
			builder.Append(Name);
			builder.Append(", Schema = ");
			builder.Append(Schema);

			return true;
		}

		public static bool operator!=(FinalTableSource left, FinalTableSource right)
		{
			return !(left == right);
		}

		public static bool operator==(FinalTableSource left, FinalTableSource right)
		{
			if (ReferenceEquals(left, right))
			{
				return true;
			}

			if (left is null)
			{
				return false;
			}

			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Mixes in the base hash (type and Alias), then Name, then Schema, matching the order
			// that Equals compares them.
			return ((base.GetHashCode() * -1521134295) +
				EqualityComparer<string>.Default.GetHashCode(Name))
				   * -1521134295 +
				   EqualityComparer<string>.Default.GetHashCode(Schema);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as FinalTableSource);
		}

		/// <summary>
		/// Same redirection as in DerivedTableSource, so a comparison through the base type still
		/// checks Name and Schema.
		/// </summary>
		public sealed override bool Equals(TableSource other)
		{
			return Equals((object)other);
		}

		public virtual bool Equals(FinalTableSource other)
		{
			if (ReferenceEquals(this, other))
			{
				return true;
			}

			return base.Equals((TableSource)other) &&
				   EqualityComparer<string>.Default.Equals(Name, other.Name) &&
				   EqualityComparer<string>.Default.Equals(Schema, other.Schema);
		}

		public override TableSource Clone()
		{
			return new FinalTableSource(this);
		}

		protected FinalTableSource(FinalTableSource original) : base(original)
		{
			Name = original.Name;

			Schema = original.Schema;
		}

	#endregion

		public void Deconstruct(out string Alias, out string Name, out string Schema)
		{
			Alias = this.Alias;

			Name = this.Name;

			Schema = this.Schema;
		}

		protected override Type EqualityContract => typeof(FinalTableSource);
	}

	/// <summary>
	/// LastIndex is the next position to assign and starts at zero.
	/// </summary>
	private class ColumnListContext
	{
		public int LastIndex { get; set; }
		public IList<Column> Columns { get; } = new List<Column>();
	}

	/// <summary>
	/// Alias stays null unless an AS clause sets it.
	/// </summary>
	private class ColumnContext
	{
		public string Alias { get; set; }
		public IList<TableSourceReference> TableReferences { get; } = new List<TableSourceReference>();
	}

	/// <summary>
	/// One select list output: the references read by the element, its explicit alias and its
	/// zero-based position.
	/// </summary>
	private record Column : IEquatable<Column>
	{
	#region Constructors

		public Column(IList<TableSourceReference> TableSourceReferences, string Alias, int Index)
		{
			this.TableSourceReferences = TableSourceReferences;
			this.Alias = Alias;
			this.Index = Index;
		}

	#endregion

	#region Public Properties

		public IList<TableSourceReference> TableSourceReferences { get; init; }
		public string Alias { get; init; }
		public int Index { get; init; }

	#endregion

	#region Default Struct Members

		public override string ToString()
		{
			StringBuilder builder = new();

			builder.Append("Column");
			builder.Append(" { ");

			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}

			builder.Append('}');

			return builder.ToString();
		}

		protected virtual bool PrintMembers(StringBuilder builder)
		{
			RuntimeHelpers.EnsureSufficientExecutionStack();

			builder.Append("TableSourceReferences = ");
			builder.Append(TableSourceReferences);
			builder.Append(", Alias = ");
			builder.Append(Alias);
			builder.Append(", Index = ");
			builder.Append(Index.ToString());

			return true;
		}

		public override int GetHashCode()
		{
			return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 +
					EqualityComparer<IList<TableSourceReference>>.Default.GetHashCode(
						TableSourceReferences))
				   * -1521134295 +
				   EqualityComparer<string>.Default.GetHashCode(Alias))
				   * -1521134295 +
				   EqualityComparer<int>.Default.GetHashCode(Index);
		}

		public virtual bool Equals(Column other)
		{
			if (ReferenceEquals(this, other))
			{
				return true;
			}

			// TableSourceReferences compares by list reference, because List<T> does not override
			// Equals. Two columns whose lists hold equal content but are separate instances are
			// therefore unequal.
			return other is not null &&
				   EqualityContract == other.EqualityContract &&
				   EqualityComparer<IList<TableSourceReference>>.Default.Equals(TableSourceReferences,
				                                                                other.TableSourceReferences) &&
				   EqualityComparer<string>.Default.Equals(Alias, other.Alias) &&
				   EqualityComparer<int>.Default.Equals(Index, other.Index);
		}

		protected Column(Column original)
		{
			TableSourceReferences = original.TableSourceReferences;
			Alias = original.Alias;
			Index = original.Index;
		}

	#endregion

		public void Deconstruct(out IList<TableSourceReference> TableSourceReferences,
		                        out string                      Alias, out int Index)
		{
			TableSourceReferences = this.TableSourceReferences;
			Alias = this.Alias;
			Index = this.Index;
		}

		protected virtual Type EqualityContract => typeof(Column);
	}

	/// <summary>
	/// A column as written in a select list: the qualifier, which is null when the name is
	/// unqualified, and the column name, which for wildcards is the star token's text.
	/// </summary>
	private record TableSourceReference : IEquatable<TableSourceReference>
	{
	#region Constructors

		public TableSourceReference(string TableSourceName, string ColumnName)
		{
			this.TableSourceName = TableSourceName;
			this.ColumnName = ColumnName;
		}

	#endregion

	#region Public Properties

		public string TableSourceName { get; init; }
		public string ColumnName { get; init; }

	#endregion

	#region Default Struct Members

		public override string ToString()
		{
			StringBuilder builder = new();

			builder.Append("TableSourceReference");
			builder.Append(" { ");

			if (PrintMembers(builder))
			{
				builder.Append(' ');
			}

			builder.Append('}');

			return builder.ToString();
		}

		protected virtual bool PrintMembers(StringBuilder builder)
		{
			RuntimeHelpers.EnsureSufficientExecutionStack();

			builder.Append("TableSourceName = ");
			builder.Append(TableSourceName);
			builder.Append(", ColumnName = ");
			builder.Append(ColumnName);

			return true;
		}

		public override int GetHashCode()
		{
			return ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) +
				EqualityComparer<string>.Default.GetHashCode(TableSourceName))
				   * -1521134295 +
				   EqualityComparer<string>.Default.GetHashCode(ColumnName);
		}

		public virtual bool Equals(TableSourceReference other)
		{
			if (ReferenceEquals(this, other))
			{
				return true;
			}

			return other is not null &&
				   EqualityContract == other.EqualityContract &&
				   EqualityComparer<string>.Default.Equals(TableSourceName, other.TableSourceName) &&
				   EqualityComparer<string>.Default.Equals(ColumnName, other.ColumnName);
		}

		protected TableSourceReference(TableSourceReference original)
		{
			TableSourceName = original.TableSourceName;

			ColumnName = original.ColumnName;
		}

	#endregion

		public void Deconstruct(out string TableSourceName, out string ColumnName)
		{
			TableSourceName = this.TableSourceName;

			ColumnName = this.ColumnName;
		}

		protected virtual Type EqualityContract => typeof(TableSourceReference);
	}

#endregion

	/// <inheritdoc />
	public override void EnterSql_union(Telrario.Antlr.Grammars.TSql.TSqlParser.Sql_unionContext context)
	{
		// A UNION gets its own select context. Closing it emits a separate construct built from
		// the tables and columns gathered into that context.
		_context.Push(new SelectStatementContext());

		base.EnterSql_union(context);
	}

	/// <inheritdoc />
	public override void ExitSql_union(Telrario.Antlr.Grammars.TSql.TSqlParser.Sql_unionContext context)
	{
		if (_context.TryPopFor<SelectStatementContext>(out var selectContext))
		{
			var columnReferences = ResolveColumnReferences(selectContext).ToList();

			_constructs.Add(new ReadStatementConstruct(columnReferences));
		}

		base.ExitSql_union(context);
	}

	/// <summary>
	/// Resolves the constructs parsed by the current instance.
	/// </summary>
	public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs()
	{
		// Returns the live collection itself, so it reflects only the statements closed so far;
		// call it after the walk has finished.
		return _constructs;
	}

#region Column Reference Resolution

	/// <summary>
	/// For any <see cref="SelectStatementContext"/> that are given, all of the column reference are resolved into
	/// their respective <see cref="ReadColumnReference"/> equivalents.
	/// </summary>
	private static IEnumerable<ReadColumnReference> ResolveColumnReferences(SelectStatementContext context)
	{
		// The method is an iterator, so nothing runs until a caller enumerates it. tableSources
		// holds one entry per named table: the match key (Alias ?? Name), then Name, then Schema.
		List<(string?, string?, string?)>                      tableSources = new();
		// Flattened derived-table output, one entry per resolved inner reference: derived alias,
		// inner column alias, underlying column, underlying table and underlying schema.
		List<(string?, string?, string, string?, string?)> unionTableReferences = new();

		foreach (var tableSource in context.TableSources)
		{
			if (tableSource is FinalTableSource finalTableSource)
			{
				// The alias wins as the key because columns are qualified by the alias once one is
				// given. For FROM dbo.Users u the key is u; for FROM dbo.Users it is Users.
				var firstTableSourceName = finalTableSource.Alias ?? finalTableSource.Name;

				tableSources.Add((firstTableSourceName,
				                  finalTableSource.Name, finalTableSource.Schema));
			}

			if (tableSource is DerivedTableSource derivedTableSource)
			{
				// Resolves the inner query recursively, so derived tables nested at any depth are
				// flattened down to the named tables they read.
				var references = ResolveColumnReferences(derivedTableSource.SelectStatementContext)
					.ToList();

				foreach (var reference in references)
				{
					// Matching from outside uses only the inner alias. An inner column whose alias
					// resolved to null, such as a wildcard or a multi-reference expression without
					// AS, can never be matched later.
					unionTableReferences.Add((derivedTableSource.Alias, reference.ColumnAlias, reference.TableColumn,
					                          reference.TableName, reference.TableSchema));
				}
			}
		}

		foreach (var column in context.Columns)
		{
			foreach (var tableSourceReference in column.TableSourceReferences)
			{
				string? alias = null;

				var star = tableSourceReference.ColumnName == Splat;

				// An explicit AS alias wins. Otherwise a single non-wildcard reference lends its
				// column name, so SELECT name gets alias name, while SELECT a + b or SELECT * gets
				// null.
				if (column.Alias is not null)
				{
					alias = column.Alias;
				}
				else if (column.TableSourceReferences.Count == 1)
				{
					if (star is false)
					{
						alias = column.TableSourceReferences.Single()
						              .ColumnName;
					}
				}

				// FirstOrDefault returns an all-null tuple when no key matches. Since every key is
				// non-null, an unqualified reference never matches in this step.
				var matchedTableSource =
					tableSources.FirstOrDefault(x => x.Item1 == tableSourceReference.TableSourceName);

				// A non-null item shows that a real entry was found rather than the default tuple.
				if (matchedTableSource is {Item1: not null} or {Item2: not null} or {Item3: not null})
				{
					yield return new ReadColumnReference(column.Index, alias,
					                                     matchedTableSource.Item2,
					                                     matchedTableSource.Item3,
					                                     tableSourceReference.ColumnName,
					                                     star);
				}

				// An unqualified reference with exactly one named table in scope is attributed to
				// that table. With two or more named tables, this rule leaves it unresolved.
				if (tableSources is {Count: 1} &&
					tableSourceReference.TableSourceName is null)
				{
					var (tableSourceName, tableSourceColumnName, schemaName) = tableSources.Single();

					yield return new ReadColumnReference(column.Index, alias,
					                                     tableSourceColumnName,
					                                     schemaName,
					                                     tableSourceReference.ColumnName,
					                                     star);
				}

				// A qualified reference into a derived table must match both the derived alias and
				// the inner alias. For SELECT x.a FROM (SELECT name AS a FROM dbo.Users) x, the
				// entry (x, a, name, Users, dbo) matches, and the result points at column name of
				// dbo.Users.
				var chainedReference =
					unionTableReferences.FirstOrDefault(x => x.Item2 is not null &&
					                                         x.Item2 == tableSourceReference.ColumnName &&
					                                         x.Item1 == tableSourceReference.TableSourceName);

				// Same default-tuple check as for named tables, here applied to the five-item
				// entry.
				if (chainedReference is {Item1: not null} or {Item2: not null} or {Item3: not null}
				    or {Item4: not null} or {Item5: not null})
				{
					yield return new ReadColumnReference(column.Index, alias,
					                                     chainedReference.Item4,
					                                     chainedReference.Item5,
					                                     chainedReference.Item3,
					                                     star);
				}

				// An unqualified reference matches the first derived-table entry, in FROM order,
				// whose inner alias equals the column name. The four checks in this loop are
				// independent, so one reference can yield several results, for example when it
				// matches both the single named table and a derived table's alias.
				var selfReference
					= unionTableReferences.FirstOrDefault(x => x.Item2 is not null &&
					                                           x.Item2 == tableSourceReference.ColumnName &&
					                                           tableSourceReference.TableSourceName is null);

				if (selfReference is {Item1: not null} or {Item2: not null} or {Item3: not null}
				    or {Item4: not null} or {Item5: not null})
				{
					yield return new ReadColumnReference(column.Index, alias,
					                                     selfReference.Item4,
					                                     selfReference.Item5,
					                                     selfReference.Item3,
					                                     star);
				}
			}
		}
	}

#endregion
}
