/*
 * Names NCHAR and adds no Reduce override, so every call to it reduces through the base class.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class NcharFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "NCHAR";
    }
}
