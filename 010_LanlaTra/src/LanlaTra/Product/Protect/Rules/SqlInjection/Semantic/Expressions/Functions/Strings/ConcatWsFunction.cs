/*
 * Declares CONCAT_WS with no override, so calls use the base reduction.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class ConcatWsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "CONCAT_WS";
    }
}
