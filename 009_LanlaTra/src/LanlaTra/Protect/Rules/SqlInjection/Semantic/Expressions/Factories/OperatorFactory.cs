/*
 * Maps an operator symbol to a new operator expression. A symbol missing from the table becomes an
 * UnknownOperator that keeps the symbol. Negated comparisons are built by wrapping the positive
 * comparison in a NotOperator instead of using a class of their own.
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
        /// Each call runs a creator lambda, so each call returns a new instance and no operator
        /// object is shared.
        /// </summary>
        public OperatorSqlExpression Create( string opName )
        {
            if( OperatorFactory.Creators.TryGetValue( opName, out var creator ) )
            {
                return creator();
            }

            return new UnknownOperator( opName );
        }

        /// <summary>
        /// The table is case-insensitive. Both "&amp;" and "&amp;&amp;" give AndOperator, and both
        /// "|" and "||" give OrOperator. "!=" and "&lt;&gt;" both wrap EqualOperator, "!&gt;" wraps
        /// GreaterThanOperator and "!&lt;" wraps LessThanOperator, all inside a NotOperator. "~" on
        /// its own gives a bare NotOperator. The collection initializer calls Add, which throws on
        /// a duplicate key when the type is first used.
        /// </summary>
        private static readonly Dictionary<string, Func<OperatorSqlExpression>> Creators = new Dictionary<string, Func<OperatorSqlExpression>>( StringComparer.OrdinalIgnoreCase )
        {
            { "+", () => new AdditionOperator() }
            , { "-", () => new SubtractionOperator() }
            , { "/", () => new DivisionOperator() }
            , { "*", () => new MultiplicationOperator() }
            , { "%", () => new ModulusOperator() }
            , { "&", () => new AndOperator() }
            , { "&&", () => new AndOperator() }
            , { "|", () => new OrOperator() }
            , { "||", () => new OrOperator() }
            , { "^", () => new XOrOperator() }
            , { "~", () => new NotOperator() }
            , { "=", () => new EqualOperator() }
            , { "!=", () => new NotOperator(new EqualOperator()) }
            , { "<>", () => new NotOperator(new EqualOperator()) }
            , { ">", () => new GreaterThanOperator() }
            , { "!>", () => new NotOperator(new GreaterThanOperator()) }
            , { ">=", () => new GreaterThanOrEqualOperator() }
            , { "<", () => new LessThanOperator() }
            , { "!<", () => new NotOperator(new LessThanOperator()) }
            , { "<=", () => new LessThanOrEqualOperator() }
        };
    }
}
