/*
 * Declares SESSION_USER with a settable name; no reduction override exists here, so the base class
 * handles every call.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    // SESSION_USER

    public class SessionUserFunction : FunctionSqlExpression
    {
        private string _functionName = "SESSION_USER";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }
    }
}
