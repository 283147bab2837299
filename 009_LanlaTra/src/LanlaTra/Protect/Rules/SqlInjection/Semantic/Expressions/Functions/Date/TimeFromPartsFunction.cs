/*
 * Folds TIMEFROMPARTS(hour, minute, second, fraction, precision) into a string constant typed
 * "time" when all five arguments reduce to numeric constants. The time part is validated by
 * building a DateTime, and the fraction text comes from DateFunctionsHelper. Invalid values throw
 * inside the try, and a rejected fraction returns false, both leading to the base Reduce.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using System;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

    //https://docs.microsoft.com/en-us/sql/t-sql/functions/timefromparts-transact-sql
    public class TimeFromPartsFunction : FunctionSqlExpression
    { 
        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        private string _functionName = "TIMEFROMPARTS";
       
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 5)
            {
                try
                {
                    if (parameters.TryGetReduced(0, out NumberConstantSqlExpression hour) &&
                        parameters.TryGetReduced(1, out NumberConstantSqlExpression minute) &&
                        parameters.TryGetReduced(2, out NumberConstantSqlExpression second) &&
                        parameters.TryGetReduced(3, out NumberConstantSqlExpression fraction) &&
                        parameters.TryGetReduced(4, out NumberConstantSqlExpression precision))
                    {
                        // The fixed date 1900-01-01 only carries the time of day. The constructor
                        // checks the ranges, so hour 24 or minute 60 throws and the call falls
                        // back to the base Reduce.
                        var time = new DateTime(1900, 1, 1, (int)hour.CoerceToDecimal(), (int)minute.CoerceToDecimal(), (int)second.CoerceToDecimal());
                        
                        // Fraction and precision are truncated to int, and the helper decides
                        // whether the pair is acceptable and what text it yields.
                        if(DateFunctionsHelper.TryGetFractionalPart((int)fraction.CoerceToDecimal(), (int)precision.CoerceToDecimal(), out string frac))
                        {
                            // For 14:23:44 the value is "14:23:44" followed by the helper's
                            // fraction text. The "time" tag marks the string as time data, so
                            // ISDATE accepts it rather than returning unknown.
                            return new StringConstantSqlExpression
                            {
                                Value = $"{time:HH:mm:ss}{frac}",
                                InferredDataType = "time"
                            };
                        }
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
