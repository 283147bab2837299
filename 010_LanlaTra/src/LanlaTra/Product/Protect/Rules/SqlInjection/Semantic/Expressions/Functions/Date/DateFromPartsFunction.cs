/*
 * Turns a three-argument DATEFROMPARTS call into a date string constant when all three arguments
 * reduce to number constants. Any other shape, or parts that don't form a valid date, fall back to
 * the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using System;
    using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class DateFromPartsFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 3)
            {
                try
                {
                    if (parameters.TryGetReduced(0, out NumberConstantSqlExpression year))
                    {
                        if (parameters.TryGetReduced(1, out NumberConstantSqlExpression month))
                        {
                            if (parameters.TryGetReduced(2, out NumberConstantSqlExpression day))
                            {
                                // The casts truncate fractions, so 2024.9 becomes 2024. An
                                // impossible part such as month 13 or 30 February makes the
                                // DateTime constructor throw, and a value beyond the int range
                                // makes the cast throw. The catch below swallows both, so control
                                // reaches base.Reduce.
                                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(new DateTime((int)year.CoerceToDecimal(), (int)month.CoerceToDecimal(), (int)day.CoerceToDecimal()), "date");
                            }
                        }
                    }
                }
                catch
                {
                    // The person passed something which couldn't be parsed and represented as a DateFromPart
                }
            }

            return base.Reduce(parameters);
        }

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "DATEFROMPARTS";
    }
}
