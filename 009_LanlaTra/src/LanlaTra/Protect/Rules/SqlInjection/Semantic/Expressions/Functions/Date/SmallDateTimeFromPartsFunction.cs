/*
 * Folds SMALLDATETIMEFROMPARTS(year, month, day, hour, minute) into a smalldatetime-typed string
 * constant when all five arguments reduce to numeric constants. Seconds are always zero. Invalid
 * parts, or values too large for int, throw inside the try and fall back to the base Reduce.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using System;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

    //https://docs.microsoft.com/en-us/sql/t-sql/functions/smalldatetimefromparts-transact-sql
    public class SmallDateTimeFromPartsFunction : FunctionSqlExpression
    { 
        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        private string _functionName = "SMALLDATETIMEFROMPARTS";
       
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 5)
            {
                try
                {
                    if (parameters.TryGetReduced(0, out NumberConstantSqlExpression year) &&
                        parameters.TryGetReduced(1, out NumberConstantSqlExpression month) &&
                        parameters.TryGetReduced(2, out NumberConstantSqlExpression day) &&
                        parameters.TryGetReduced(3, out NumberConstantSqlExpression hour) &&
                        parameters.TryGetReduced(4, out NumberConstantSqlExpression minute))
                    {
                        // Each part is truncated to int, so 10.7 becomes 10. Parts such as hour 24
                        // or day 31 in April make the constructor throw, and the catch swallows
                        // the exception.
                        var date = new DateTime((int)year.CoerceToDecimal(), (int)month.CoerceToDecimal(), (int)day.CoerceToDecimal(), (int)hour.CoerceToDecimal(), (int)minute.CoerceToDecimal(), 0);
                       
                        return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(date, "smalldatetime");
                    }
                }
                catch
                {
                    //ignore
                }
            }

            return base.Reduce(parameters);
        }
    }
}
