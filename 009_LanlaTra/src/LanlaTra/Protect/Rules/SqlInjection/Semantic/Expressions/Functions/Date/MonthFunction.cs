/*
 * Folds MONTH(x) into an integer constant holding the month number when the single argument
 * reduces to a parseable date string or a number the helper can turn into a date. Anything else is
 * left to the base Reduce.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using System;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

    //https://docs.microsoft.com/en-us/sql/t-sql/functions/month-transact-sql
    public class MonthFunction : FunctionSqlExpression
    {
        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        private string _functionName = "MONTH";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1)
            {
                // A string is tried first with DateTimeOffset.TryParse under the current culture,
                // so an ambiguous string such as "03/04/2020" can give 3 or 4 depending on the
                // culture.
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression str))
                {
                    if (DateTimeOffset.TryParse(str.Value, out DateTimeOffset dto))
                    {
                        return new IntegerConstantSqlExpression { Value = dto.Month };
                    }
                }

                // A numeric argument is mapped to a date by
                // DateFunctionsHelper.TryConvertNumericToDateTime, and the month is taken from
                // that date.
                if (parameters.TryGetReduced(0, out NumberConstantSqlExpression number))
                {
                    if (DateFunctionsHelper.TryConvertNumericToDateTime(number.CoerceToDecimal(), out DateTimeOffset dt))
                    {
                        return new IntegerConstantSqlExpression { Value = dt.Month };
                    }
                }
            }

            return base.Reduce(parameters);
        }
    }
}
