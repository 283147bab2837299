/*
 * Declares SESSIONPROPERTY with a settable name; no reduction override exists here, so the base
 * class handles every call.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    // SESSIONPROPERTY

    public class SessionPropertyFunction : FunctionSqlExpression
    {
        private string _functionName = "SESSIONPROPERTY";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }
    }
}
