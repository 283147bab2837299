/*
 * Folds a DATETIME2FROMPARTS call with eight numeric constant arguments into a string constant
 * tagged as datetime2. Year through second build a DateTime. The fractions and precision arguments
 * go to DateFunctionsHelper.TryGetFractionalPart, whose output is appended after the seconds. A
 * mismatch or an exception while building the value falls back to the base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateTime2FromPartsFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "DATETIME2FROMPARTS";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only the full eight-argument form is handled; fewer or more arguments go straight to
            // the base reduction.
            if (parameters.Count == 8)
            {
                // The try covers the decimal-to-int casts, which throw OverflowException outside
                // the int range, and the DateTime constructor, which throws for parts such as
                // month 13 or hour 24.
                try
                {
                    // Each cast truncates toward zero, so a second argument of 5.9 becomes 5
                    // before the DateTime is built.
                    if (// Get the values for the date and time information
                        parameters.TryGetReduced(0, out NumberConstantSqlExpression year)
                        && parameters.TryGetReduced(1, out NumberConstantSqlExpression month)
                        && parameters.TryGetReduced(2, out NumberConstantSqlExpression day)
                        && parameters.TryGetReduced(3, out NumberConstantSqlExpression hour)
                        && parameters.TryGetReduced(4, out NumberConstantSqlExpression minute)
                        && parameters.TryGetReduced(5, out NumberConstantSqlExpression second)
                        && parameters.TryGetReduced(6, out NumberConstantSqlExpression fractions)
                        && parameters.TryGetReduced(7, out NumberConstantSqlExpression precision)
                        && DateFunctionsHelper.TryGetFractionalPart(
                            (int) fractions.CoerceToDecimal(),
                            (int) precision.CoerceToDecimal(),
                            out string fractionalPart))
                    {
                        // Create a date time instance with the information
                        var dateToCompute = new DateTime(
                            (int) year.CoerceToDecimal(),
                            (int) month.CoerceToDecimal(),
                            (int) day.CoerceToDecimal(),
                            (int) hour.CoerceToDecimal(),
                            (int) minute.CoerceToDecimal(),
                            (int) second.CoerceToDecimal());

                        // The value is the seconds-resolution text plus the helper's suffix; hour
                        // 13, minute 5 and second 9 give a time part of "13:05:09" before the
                        // fraction is appended.
                        return new StringConstantSqlExpression
                        {
                            Value = dateToCompute.ToString("yyyy-MM-dd HH:mm:ss") + fractionalPart,
                            InferredDataType = "datetime2"
                        };
                    }
                }
                catch
                {
                    // Ignored, so we just carry the base expression copy
                }
            }

            return base.Reduce(parameters);
        }
    }
}
