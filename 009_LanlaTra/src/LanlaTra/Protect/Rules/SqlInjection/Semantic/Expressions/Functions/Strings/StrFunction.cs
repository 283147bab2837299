/*
 * Names STR and adds no Reduce override, leaving every call to the base class reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class StrFunction : FunctionSqlExpression
    {
        private string name = "STR";

        public override string FunctionName { get => this.name; set => this.name = value; }
    }
}
