/*
 * Names DIFFERENCE; with no Reduce override, calls reduce through the base class.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class DifferenceFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DIFFERENCE";
    }
}
