/*
 * Holds a function whose name is wrapped in question marks, so 'foo' becomes '?foo?'. The
 * parameterless constructor leaves the name unset.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions
{
    public class UnknownFunction : FunctionSqlExpression
    {
        public UnknownFunction(string functionName)
        {
            FunctionName = $"?{functionName}?";
        }

        public UnknownFunction()
        {
        }

        public sealed override string FunctionName { get; set; }
    }
}
