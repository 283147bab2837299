using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs
{
	/// <summary>
	/// Represents a SQL statement construct within the query.
	/// </summary>
	/// <seealso cref="ISqlConstruct" />
	public class StatementConstruct : ISqlConstruct
	{
		/// <inheritdoc />
		public FindingContext Context { get; set; }

		/// <summary>
		/// Gets or sets the zero based statement construct index.
		/// </summary>
		public int Index { get; set; }
	}
}
