/*
 * Folds DAY(x) into an integer constant holding the day of the month when the single argument
 * reduces to a date-like constant. Any other argument count, or a value that neither parses nor
 * converts, is left to the base Reduce.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using System;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

    //https://docs.microsoft.com/en-us/sql/t-sql/functions/day-transact-sql
    public class DayFunction : FunctionSqlExpression
    {
        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        private string _functionName = "DAY";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1)
            {
                // A string argument is tried first, using DateTimeOffset.TryParse with the current
                // culture. A string that does not parse falls on to the numeric check, which it
                // cannot satisfy.
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression str))
                {
                    if (DateTimeOffset.TryParse(str.Value, out DateTimeOffset dto))
                    {
                        return new IntegerConstantSqlExpression { Value = dto.Day };
                    }
                }

                // A numeric argument is turned into a date by
                // DateFunctionsHelper.TryConvertNumericToDateTime, and the day is read from that
                // result.
                if (parameters.TryGetReduced(0, out NumberConstantSqlExpression number))
                {
                    if (DateFunctionsHelper.TryConvertNumericToDateTime(number.CoerceToDecimal(), out DateTimeOffset dt))
                    {
                        return new IntegerConstantSqlExpression { Value = dt.Day };
                    }
                }
            }

            return base.Reduce(parameters);
        }
    }
}
