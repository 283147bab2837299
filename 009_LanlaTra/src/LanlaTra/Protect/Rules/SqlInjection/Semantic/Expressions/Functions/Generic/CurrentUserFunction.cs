/*
 * Declares the CURRENT_USER function with a settable name; it overrides no reduction, so the base
 * class handles every call.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    // CURRENT_USER

    public class CurrentUserFunction : FunctionSqlExpression
    {
        private string _functionName = "CURRENT_USER";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }
    }
}
