using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs
{
	/// <summary>
	/// Represents a union of tables in a query.
	/// </summary>
	/// <seealso cref="ISqlConstruct" />
	public class UnionConstruct : ISqlConstruct
	{
		/// <inheritdoc />
		public FindingContext Context { get; set; }

		/// <summary>
		/// Gets the select clauses.
		/// </summary>
		public IList<UnionSelectClause> SelectClauses { get; } = new List<UnionSelectClause>();
	}

	/// <summary>
	/// Represents a select clause containing tables and columns.
	/// </summary>
	public class UnionSelectClause
	{
		/// <summary>
		/// Gets or sets the finding context for this select clause.
		/// </summary>
		public FindingContext Context { get; set; }

		/// <summary>
		/// Gets the tables.
		/// </summary>
		public IList<UnionSelectClauseTable> Tables { get; } = new List<UnionSelectClauseTable>();

		/// <summary>
		/// Gets the columns.
		/// </summary>
		public IList<UnionSelectClauseColumn> Columns { get; } = new List<UnionSelectClauseColumn>();
	}

	/// <summary>
	/// Represents a column in a select clause.
	/// </summary>
	public class UnionSelectClauseColumn
	{
		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the finding context for this column.
		/// </summary>
		public FindingContext Context { get; set; }
	}

	/// <summary>
	/// Represents a table in a select clause.
	/// </summary>
	public class UnionSelectClauseTable
	{
		/// <summary>
		/// Gets or sets the table name.
		/// </summary>
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the schema name.
		/// </summary>
		public string Schema { get; set; }

		/// <summary>
		/// Gets or sets the database name.
		/// </summary>
		public string Database { get; set; }

		/// <summary>
		/// Gets or sets the server name.
		/// </summary>
		public string Server { get; set; }

		/// <summary>
		/// Gets or sets the finding context for this table.
		/// </summary>
		public FindingContext Context { get; set; }
	}
}
