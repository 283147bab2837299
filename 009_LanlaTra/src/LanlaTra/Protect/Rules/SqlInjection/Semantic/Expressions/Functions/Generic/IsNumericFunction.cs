/*
 * Declares ISNUMERIC with a settable name and no reduction override, leaving every call to the
 * base class.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class IsNumericFunction : FunctionSqlExpression
    {
        private string _functionName = "ISNUMERIC";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }
    }
}
