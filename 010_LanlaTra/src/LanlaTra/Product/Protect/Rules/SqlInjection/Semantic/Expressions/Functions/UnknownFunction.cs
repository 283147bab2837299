/*
 * Represents a function call with no folding of its own; the named constructor wraps the name in
 * question marks, so "foo" becomes "?foo?".
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions
{
    public class UnknownFunction : FunctionSqlExpression
    {
        public sealed override string FunctionName { get; set; }

        public UnknownFunction(string functionName)
        {
            FunctionName = $"?{functionName}?"; // Indicate this is unknown
        }

        public UnknownFunction()
        {
        }
    }
}
