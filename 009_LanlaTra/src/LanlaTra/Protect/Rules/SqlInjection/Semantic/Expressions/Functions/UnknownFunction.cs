/*
 * Stands for a call to a function that has no dedicated class, keeping a marked name for the base
 * function logic.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class UnknownFunction : FunctionSqlExpression
    {
        private string functionName;
        public sealed override string FunctionName
        {
            get
            {
                return functionName;
            }
            set
            {
                functionName = value;
            }
        }

        public UnknownFunction(string functionName)
        {
            // The name is wrapped in question marks, so a call to FOO is named "?FOO?". The
            // parameterless constructor leaves the name null.
            this.FunctionName = "?" + functionName + "?";
        }

        public UnknownFunction() { }
    }
}
