/*
 * Gives the function the name NCHAR but has no Reduce override, so all reduction falls to the base
 * class.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class NcharFunction : FunctionSqlExpression
    {
        private string name = "NCHAR";

        public override string FunctionName { get => this.name; set => this.name = value; }
    }
}
