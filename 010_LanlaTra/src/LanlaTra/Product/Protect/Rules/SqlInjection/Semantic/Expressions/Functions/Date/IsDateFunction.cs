/*
 * Reduces ISDATE to 1, 0 or an unknown expression, using DateTimeOffset.TryParse on a single
 * string constant argument together with the data type already inferred for that string.
 */
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class IsDateFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "ISDATE";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 &&
                parameters.TryGetReduced<Constants.StringConstantSqlExpression>(0, out var dateString) &&
                DateTimeOffset.TryParse(dateString.Value, out var parsedDate)
            )
            {
                var inferredDataType = dateString.InferredDataType;

                // A string already typed as anything other than date, time, datetime or
                // smalldatetime, such as datetime2, yields an unknown expression instead of a
                // number.
                if (!string.IsNullOrEmpty(inferredDataType) &&
                    inferredDataType != "date" &&
                    inferredDataType != "time" &&
                    inferredDataType != "datetime" &&
                    inferredDataType != "smalldatetime")
                {
                    return new UnknownSqlExpression();
                }

                // An untyped string finer than a millisecond gives 0: 10:00:00.1234567 leaves a
                // tick remainder, while 10:00:00.123 does not and gives 1.
                if (string.IsNullOrEmpty(inferredDataType) && parsedDate.Ticks % TimeSpan.TicksPerMillisecond > 0)
                {
                    return new Constants.IntegerConstantSqlExpression { Value = 0 };
                }

                return new Constants.IntegerConstantSqlExpression { Value = 1 };
            }

            // A wrong argument count, a non-string argument or an unparseable string gives 0 here,
            // not the base reduction.
            return new Constants.IntegerConstantSqlExpression { Value = 0 };
        }
    }
}
