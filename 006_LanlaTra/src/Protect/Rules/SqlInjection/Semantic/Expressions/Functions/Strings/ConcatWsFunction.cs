/*
 * Names CONCAT_WS; with no Reduce override, calls reduce through the base class.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class ConcatWsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "CONCAT_WS";
    }
}
