/*
 * Declares IIF with a settable name and no reduction override, leaving every call to the base
 * class.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class IIfFunction : FunctionSqlExpression
    {
        private string _functionName = "IIF";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }
    }
}
