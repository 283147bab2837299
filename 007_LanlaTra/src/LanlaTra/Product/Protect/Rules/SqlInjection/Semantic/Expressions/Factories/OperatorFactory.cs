/*
 * Turns operator text from a SQL expression into a new operator node. A static, case-insensitive
 * table maps each symbol to a creator delegate and Create calls the matching one, so every call
 * returns a separate object while the table itself is built once and shared by all factory
 * instances. Aliases map to the same node type: "&&" to AndOperator, "||" to OrOperator, and both
 * "!=" and "<>" to a NotOperator wrapping a new EqualOperator. Symbols not in the table give an
 * UnknownOperator.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Arithmetic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Binary;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators.Comparison;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    /// <summary>
    /// Holds no instance state, so any number of instances behave alike.
    /// </summary>
    public class OperatorFactory : IOperatorFactory
    {
        /// <summary>
        /// Negated comparisons are composed rather than given their own types: "!&gt;" becomes a
        /// NotOperator around GreaterThanOperator and "!&lt;" one around LessThanOperator, while
        /// "&gt;=" and "&lt;=" have types of their own. "~" uses the parameterless NotOperator
        /// constructor, the same type that wraps comparisons. Add throws on a duplicate key during
        /// static initialisation, so a repeated symbol makes first use of the type throw
        /// TypeInitializationException.
        /// </summary>
        private static readonly Dictionary<string, Func<OperatorSqlExpression>> OperatorFactories = new Dictionary<string, Func<OperatorSqlExpression>>(StringComparer.OrdinalIgnoreCase)
                                                                                                         {
                                                                                                             // Arithmetic
                                                                                                             {"+", () => new AdditionOperator()},
                                                                                                             {"-", () => new SubtractionOperator()},
                                                                                                             {"/", () => new DivisionOperator()},
                                                                                                             {"*", () => new MultiplicationOperator()},
                                                                                                             {"%", () => new ModulusOperator()},

                                                                                                             // Binary
                                                                                                             {"&", () => new AndOperator()},
                                                                                                             {"&&", () => new AndOperator()},
                                                                                                             {"|", () => new OrOperator()},
                                                                                                             {"||", () => new OrOperator()},
                                                                                                             {"^", () => new XOrOperator()},
                                                                                                             {"~", () => new NotOperator()},
                                                                                                             
                                                                                                             // Comparison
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
        /// Symbols must arrive whole: "!=" is one key, and neither "!" alone nor "= " with a
        /// trailing space is in the table, so those give UnknownOperator. A null opName makes
        /// TryGetValue throw ArgumentNullException.
        /// </summary>
        public OperatorSqlExpression Create(string opName)
        {
            // Example: Create("<>") finds its key and returns NotOperator(new EqualOperator()), a
            // fresh pair on each call.
            if (OperatorFactories.TryGetValue(opName, out var creator))
            {
                return creator();
            }

            // The unknown node keeps the original text, so callers get a node instead of null.
            return new UnknownOperator(opName);
        }
    }
}
