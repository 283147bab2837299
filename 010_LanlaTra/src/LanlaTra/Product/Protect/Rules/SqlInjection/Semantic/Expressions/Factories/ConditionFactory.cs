/*
 * Maps an operator keyword from a parsed SQL condition to a new condition expression, matching
 * case-insensitively. Any keyword not in the table becomes an unknown condition that keeps the
 * keyword.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public class ConditionFactory : IConditionFactory
    {
        static readonly Dictionary<string, Func<ConditionSqlExpression>> OperatorFactories
            = new Dictionary<string, Func<ConditionSqlExpression>>(StringComparer.OrdinalIgnoreCase) {
            { "BETWEEN", () => new BetweenCondition()},
            { "EXISTS", () => new ExistsCondition()},
            { "IN", () => new InCondition()},
            { "IS", () => new IsNullCondition()},
            { "LIKE", () => new LikeCondition()},
            { "NOT", () => new NotCondition()},
            { "OR", () => new OrCondition()},
            { "AND", () => new AndCondition()}
        };

        public ConditionSqlExpression Create(string conditionName)
        {
            if (OperatorFactories.TryGetValue(conditionName, out Func<ConditionSqlExpression> result))
            {
                // The stored lambda runs on each lookup, so every call returns a new instance. For
                // example, "like" and "LIKE" both yield a fresh LikeCondition, and "IS" yields an
                // IsNullCondition.
                return result();
            }
            return new UnknownCondition(conditionName);
        }
    }
}
