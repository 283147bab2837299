using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    /// <summary>
    /// Factory which is used to create <see cref="ConditionSqlExpression"/> instances.
    /// </summary>
    public interface IConditionFactory
    {
        /// <summary>
        /// Creates a <see cref="ConditionSqlExpression"/> which is identified by a particular <param name="conditionName"/>
        /// </summary>
        /// <param name="conditionName">A <see cref="ConditionSqlExpression.Name"/> under which the condition was recorded.</param>
        /// <returns>New instance of <see cref="ConditionSqlExpression"/>.</returns>
        /// <exception cref="ArgumentException">If there's no any operation with the particular <param name="conditionName"/>.</exception>
        ConditionSqlExpression Create(string conditionName);
    }
}
