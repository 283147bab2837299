/*
 * Builds a condition expression node from a condition name string.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public interface IConditionFactory
    {
        ConditionSqlExpression Create(string conditionName);
    }
}
