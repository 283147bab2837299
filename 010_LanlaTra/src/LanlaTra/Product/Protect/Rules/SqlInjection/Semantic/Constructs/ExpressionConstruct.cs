using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs
{
	/// <summary>
	/// Represents a SQL expression.
	/// </summary>
	/// <seealso cref="ISqlConstruct" />
	public class ExpressionConstruct : ISqlConstruct
	{
		/// <inheritdoc />
		public FindingContext Context { get; set; }

		/// <summary>
		/// Gets or sets the expression.
		/// </summary>
		public SqlExpression Expression { get; set; }
	}
}
