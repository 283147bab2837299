/*
 * Names the SQL DIFFERENCE function in the expression tree. With no reduction override, its calls
 * are always reduced by the base function logic alone.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class DifferenceFunction : FunctionSqlExpression
    {
        private string functionName = "DIFFERENCE";
        public override string FunctionName
        {
            get
            {
                return this.functionName;
            }
            set
            {
                this.functionName = value;
            }
        }
    }
}
