/*
 * Folds DATETIMEFROMPARTS with seven number-constant arguments into a constant produced by
 * StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat with the "datetime"
 * label. The arguments, year through millisecond, are truncated to int and passed to the DateTime
 * constructor. A wrong count, an argument that does not reduce to a number, or values the
 * constructor rejects all leave the call to the base reduction.
 */
using System;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateTimeFromPartsFunction : FunctionSqlExpression
    {
        private string functionName = "DATETIMEFROMPARTS";

        public override string FunctionName
        {
            get { return this.functionName; }
            set { this.functionName = value; }
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only the seven-argument form is folded; other counts skip straight to the base
            // reduction.
            if (parameters.Count == 7)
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
                                            if (parameters.TryGetReduced(6, out NumberConstantSqlExpression millisecondExpression))
                                            {
                                                // The constructor accepts milliseconds 0 to 999, so
                                                // 1000 throws and is caught below. Truncation means
                                                // 59.9 seconds becomes 59, and 2.5 milliseconds
                                                // becomes 2.
                                                var result = new DateTime(
                                                    (int)yearExpression.CoerceToDecimal(),
                                                    (int)monthExpression.CoerceToDecimal(),
                                                    (int)dayExpression.CoerceToDecimal(),
                                                    (int)hourExpression.CoerceToDecimal(),
                                                    (int)minuteExpression.CoerceToDecimal(),
                                                    (int)secondExpression.CoerceToDecimal(),
                                                    (int)millisecondExpression.CoerceToDecimal());

                                                // Formatting is left to the helper, which gets the
                                                // "datetime" label here where DATEFROMPARTS passes
                                                // "date".
                                                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(result, "datetime");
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

            // This is reached for a wrong argument count, a non-number argument, or an exception
            // caught from the truncating casts or the constructor.
            return base.Reduce(parameters);
        }
    }
}
