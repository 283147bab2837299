/*
 * Maps an SQL condition keyword to a new condition expression object. Any keyword missing from the
 * table becomes an UnknownCondition built from that keyword.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public class ConditionFactory : IConditionFactory
    {
        /// <summary>
        /// Lookups ignore case, so "between" and "BETWEEN" select the same entry. Each entry is a
        /// delegate, so every call builds a new instance.
        /// </summary>
        private static readonly Dictionary<string, Func<ConditionSqlExpression>> OperatorFactories = new Dictionary<string, Func<ConditionSqlExpression>>(StringComparer.OrdinalIgnoreCase)
        {
            { "BETWEEN", () => new BetweenCondition() },
            { "EXISTS", () => new ExistsCondition() },
            { "IN", () => new InCondition() },
            { "IS", () => new IsNullCondition() },
            { "LIKE", () => new LikeCondition() },
            { "NOT", () => new NotCondition() },
            { "OR", () => new OrCondition() },
            { "AND", () => new AndCondition() }
        };

        public ConditionSqlExpression Create(string conditionName)
        {
            // A name such as "XOR" has no entry and is passed to UnknownCondition. A null name
            // makes the dictionary lookup throw ArgumentNullException.
            return OperatorFactories.TryGetValue(conditionName, out Func<ConditionSqlExpression> expressionResult) ?
                expressionResult() :
                new UnknownCondition(conditionName);
        }
    }
}
