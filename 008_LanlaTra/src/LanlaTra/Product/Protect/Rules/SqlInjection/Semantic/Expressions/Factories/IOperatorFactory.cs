/*
 * Creates a SQL operator expression for the given operator name.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public interface IOperatorFactory
    {
        OperatorSqlExpression Create(string opName);
    }
}
