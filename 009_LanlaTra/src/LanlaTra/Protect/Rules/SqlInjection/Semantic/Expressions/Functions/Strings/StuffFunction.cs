/*
 * Names STUFF and adds no Reduce override, leaving every call to the base class reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class StuffFunction : FunctionSqlExpression
    {
        private string name = "STUFF";

        public override string FunctionName { get => this.name; set => this.name = value; }
    }
}
