/*
 * Declares DIFFERENCE with no override, so calls use the base reduction.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class DifferenceFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DIFFERENCE";
    }
}
