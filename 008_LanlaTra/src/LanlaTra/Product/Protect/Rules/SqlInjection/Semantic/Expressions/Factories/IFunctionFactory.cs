/*
 * Creates a SQL function expression for the given function name.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public interface IFunctionFactory
    {
        FunctionSqlExpression Create(string functionName);
    }
}
