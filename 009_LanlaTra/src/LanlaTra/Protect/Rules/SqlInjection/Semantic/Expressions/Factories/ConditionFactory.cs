/*
 * Maps a condition keyword to a new ConditionSqlExpression, matching the keyword regardless of
 * letter case; a keyword with no entry gives an UnknownCondition that carries the name.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public class ConditionFactory : IConditionFactory
    {
        /// <summary>
        /// Each entry stores a constructor delegate rather than an instance, so every Create call
        /// returns its own object; the ignore-case comparer makes "between" and "BETWEEN" find the
        /// same entry.
        /// </summary>
        private static readonly Dictionary<string, Func<ConditionSqlExpression>> NamedConditions =
            new Dictionary<string, Func<ConditionSqlExpression>>(StringComparer.OrdinalIgnoreCase)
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
            if (NamedConditions.TryGetValue(conditionName, out Func<ConditionSqlExpression> condition))
            {
                return condition();
            }
            return new UnknownCondition(conditionName);
        }
    }
}
