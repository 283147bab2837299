/*
 * Names the AVG function and leaves every call to the base reduction.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric
{
    public class AvgFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "AVG";
    }
}
