/*
 * Reduces SPACE of a number constant to a string of that many spaces, capped at MaximumLength. A
 * negative count yields a null constant, and other argument shapes go to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class SpaceFunction : FunctionSqlExpression
    {
        // SQL Server returns at most 8000 spaces from SPACE.
        private const int MaximumLength = 8000;

        private string name = "SPACE";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int expectedParameterCount = 1;

            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out NumberConstantSqlExpression reducedValue))
            {
                var truncatedValue = Math.Truncate(reducedValue.CoerceToDecimal());
                // Truncation toward zero runs first, so -0.5 gives an empty string and only counts
                // below zero map to -1. Large counts are clamped before the int cast, so 1e9
                // yields 8000 spaces.
                var value = truncatedValue < 0 ? -1 : (int)Math.Min(truncatedValue, MaximumLength);
                if (value >= 0)
                {
                    return new StringConstantSqlExpression() { Value = new string(' ', value) };
                }
                else
                {
                    return new NullConstantSqlExpression();
                }
            }

            return base.Reduce(parameters);
        }
    }
}
