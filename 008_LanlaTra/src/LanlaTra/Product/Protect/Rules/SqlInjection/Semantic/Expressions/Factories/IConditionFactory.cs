/*
 * Creates a SQL condition expression for the given condition name.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public interface IConditionFactory
    {
        ConditionSqlExpression Create(string conditionName);
    }
}
