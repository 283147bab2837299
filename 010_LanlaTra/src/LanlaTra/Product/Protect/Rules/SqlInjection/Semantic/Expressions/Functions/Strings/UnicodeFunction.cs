/*
 * Names the UNICODE function, which has no reduction of its own, so calls use the base behaviour.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
	using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

	public class UnicodeFunction : FunctionSqlExpression
	{
		/// <inheritdoc />
		public override string FunctionName { get; set; } = "UNICODE";
	}
}
