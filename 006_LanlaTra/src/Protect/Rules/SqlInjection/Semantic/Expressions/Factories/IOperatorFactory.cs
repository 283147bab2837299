/*
 * Builds an operator expression node from an operator name string.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public interface IOperatorFactory
    {
        OperatorSqlExpression Create(string opName);
    }
}
