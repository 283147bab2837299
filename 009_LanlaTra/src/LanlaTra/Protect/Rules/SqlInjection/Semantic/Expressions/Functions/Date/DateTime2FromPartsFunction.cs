/*
 * Folds DATETIME2FROMPARTS with eight number-constant arguments into a string constant typed
 * "datetime2". The date and time down to whole seconds come from a DateTime formatted as
 * yyyy-MM-dd HH:mm:ss, and the text that DateFunctionsHelper.TryGetFractionalPart builds from the
 * fraction and precision arguments is appended to it. Arguments are checked in order, and the
 * first one that does not reduce to a number stops the folding. A wrong count, a false return from
 * the helper, or constructor values that throw all lead to the base reduction.
 */
using System;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateTime2FromPartsFunction : FunctionSqlExpression
    {
        private string functionName = "DATETIME2FROMPARTS";

        public override string FunctionName
        {
            get { return this.functionName; }
            set { this.functionName = value; }
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only the eight-argument form is folded: year, month, day, hour, minute, second,
            // fraction and precision.
            if (parameters.Count == 8)
            {
                try
                {
                    if (parameters.TryGetReduced(0, out NumberConstantSqlExpression yearExpression))
                    {
                        if (parameters.TryGetReduced(1, out NumberConstantSqlExpression monthExpression))
                        {
                            if (parameters.TryGetReduced(2, out NumberConstantSqlExpression dayExpression))
                            {
                                if (parameters.TryGetReduced(3, out NumberConstantSqlExpression hourExpression))
                                {
                                    if (parameters.TryGetReduced(4, out NumberConstantSqlExpression minuteExpression))
                                    {
                                        if (parameters.TryGetReduced(5, out NumberConstantSqlExpression secondExpression))
                                        {
                                            if (parameters.TryGetReduced(6, out NumberConstantSqlExpression fractionExpression))
                                            {
                                                if (parameters.TryGetReduced(7, out NumberConstantSqlExpression precisionExpression))
                                                {
                                                    // Fraction and precision are handled before any
                                                    // DateTime is built, and the helper returning false
                                                    // skips the folding. Both values are truncated to
                                                    // int first.
                                                    if (DateFunctionsHelper.TryGetFractionalPart((int)fractionExpression.CoerceToDecimal(),
                                                                                                 (int)precisionExpression.CoerceToDecimal(),
                                                                                                 out string fractionalPart))
                                                    {
                                                        // Only whole seconds reach the constructor, so the
                                                        // sub-second part of the result comes only from
                                                        // fractionalPart. Out-of-range values such as hour
                                                        // 24 throw here and are caught below.
                                                        var datetime = new DateTime(
                                                            (int)yearExpression.CoerceToDecimal(),
                                                            (int)monthExpression.CoerceToDecimal(),
                                                            (int)dayExpression.CoerceToDecimal(),
                                                            (int)hourExpression.CoerceToDecimal(),
                                                            (int)minuteExpression.CoerceToDecimal(),
                                                            (int)secondExpression.CoerceToDecimal());

                                                        // The string is built here rather than through
                                                        // CreateExpressionWithDefaultDateTimeFormat. For
                                                        // example, 2024, 1, 5, 13, 4, 9 gives "2024-01-05
                                                        // 13:04:09" followed by the fractional text.
                                                        return new StringConstantSqlExpression { Value = datetime.ToString("yyyy-MM-dd HH:mm:ss") + fractionalPart, InferredDataType = "datetime2" };
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    //for invalid ctor params, just treat like function normally
                }
            }

            // This is reached for a wrong count, a non-number argument, a failed fractional part
            // or a caught exception.
            return base.Reduce(parameters);
        }
    }
}
