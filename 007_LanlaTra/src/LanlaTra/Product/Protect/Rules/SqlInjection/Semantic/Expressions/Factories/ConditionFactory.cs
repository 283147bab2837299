/*
 * Turns a SQL condition keyword into a new condition expression node, matching the keyword
 * case-insensitively, so "like" and "LIKE" give the same type. A keyword not in the table still
 * gives a node: an UnknownCondition that carries the name.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public class ConditionFactory : IConditionFactory
    {
        /// <summary>
        /// Each entry is a factory lambda rather than a shared instance, so every lookup returns a
        /// new node. Note that "IS" maps to IsNullCondition.
        /// </summary>
        private static readonly Dictionary<string, Func<ConditionSqlExpression>> OperatorFactories =
            new Dictionary<string, Func<ConditionSqlExpression>>(StringComparer.OrdinalIgnoreCase)
            {
                { "BETWEEN", () => new BetweenCondition()},
                { "EXISTS", () => new ExistsCondition()},
                { "IN", () => new InCondition()},
                { "IS", () => new IsNullCondition()},
                { "LIKE", () => new LikeCondition()},
                { "NOT", () => new NotCondition()},
                { "OR", () => new OrCondition()},
                { "AND", () => new AndCondition()},
            };

        public ConditionSqlExpression Create(string conditionName)
        {
            // A null name makes Dictionary.TryGetValue throw ArgumentNullException; it does not
            // fall through to UnknownCondition.
            return OperatorFactories.TryGetValue(conditionName, out var factory)
                ? factory()
                : new UnknownCondition(conditionName);
        }
    }
}
