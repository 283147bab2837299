/*
 * Declares USER_NAME with a settable name; without a reduction override, the base class handles
 * every call.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    // USER_NAME

    public class UserNameFunction : FunctionSqlExpression
    {
        private string _functionName = "USER_NAME";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }
    }
}
