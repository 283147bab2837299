/*
 * Maps an operator token to a new operator expression. Negated comparisons such as "!=", "<>",
 * "!>" and "!<" are built by wrapping the plain comparison in a NotOperator. "&&" and "||" give
 * the same operators as "&" and "|", and any other token becomes an UnknownOperator.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Comparison;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public class OperatorFactory : IOperatorFactory
    {
        /// <summary>
        /// The table is static because no entry needs outside state. The case-insensitive comparer
        /// changes nothing for these symbol keys. "~" yields a bare NotOperator, whereas "&lt;&gt;"
        /// yields NotOperator(EqualOperator).
        /// </summary>
        private static readonly Dictionary<string, Func<OperatorSqlExpression>> OperatorFactories = new Dictionary<string, Func<OperatorSqlExpression>>(StringComparer.OrdinalIgnoreCase)
        {
            {"+", () => new AdditionOperator()},
            {"-", () => new SubtractionOperator()},
            {"/", () => new DivisionOperator()},
            {"*", () => new MultiplicationOperator()},
            {"%", () => new ModulusOperator()},
            {"&", () => new AndOperator()},
            {"&&", () => new AndOperator()},
            {"|", () => new OrOperator()},
            {"||", () => new OrOperator()},
            {"^", () => new XOrOperator()},
            {"~", () => new NotOperator()},
            {"=", () => new EqualOperator()},
            {"!=", () => new NotOperator(new EqualOperator())},
            {"<>", () => new NotOperator(new EqualOperator())},
            {">", () => new GreaterThanOperator()},
            {"!>", () => new NotOperator(new GreaterThanOperator())},
            {">=", () => new GreaterThanOrEqualOperator()},
            {"<", () => new LessThanOperator()},
            {"!<", () => new NotOperator(new LessThanOperator())},
            {"<=", () => new LessThanOrEqualOperator()},
        };

        /// <summary>
        /// For example, Create("!&lt;") returns NotOperator(LessThanOperator), Create("+") returns
        /// a new AdditionOperator, and a null token throws ArgumentNullException from the lookup.
        /// </summary>
        public OperatorSqlExpression Create(string opName)
        {
            if (OperatorFactories.TryGetValue(opName, out var op))
            {
                return op();
            }

            // The token is kept on the result, so an unrecognised operator stays identifiable.
            return new Operators.UnknownOperator(opName);
        }
    }
}
