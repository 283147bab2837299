/*
 * Declares NULLIF with a settable name and no reduction override, leaving every call to the base
 * class.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class NullIfFunction : FunctionSqlExpression
    {
        private string _functionName = "NULLIF";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }
    }
}
