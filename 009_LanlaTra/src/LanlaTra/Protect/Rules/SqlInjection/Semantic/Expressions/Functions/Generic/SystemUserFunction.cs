/*
 * Declares SYSTEM_USER with a settable name; without a reduction override, the base class handles
 * every call.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    // SYSTEM_USER

    public class SystemUserFunction : FunctionSqlExpression
    {
        private string _functionName = "SYSTEM_USER";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }
    }
}
