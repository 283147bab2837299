/*
 * Builds a function expression node from a SQL function name.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public interface IFunctionFactory
    {
        FunctionSqlExpression Create(string functionName);
    }
}
