using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    /// <summary>
    /// Reduces ISDATE to 1 or 0; unlike the other functions it never falls back to the base
    /// reduction and returns 0 for a non-string or wrong argument count.
    /// </summary>
    public class IsDateFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "ISDATE";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1 && parameters.TryGetReduced(0, out StringConstantSqlExpression dateString))
            {
                if (!DateTimeOffset.TryParse(dateString.Value, out DateTimeOffset date))
                {
                    return new IntegerConstantSqlExpression {Value = 0};
                }

                // We use inferred data types from string-based expressions to allow
                // the interceptor to parse compound literals which do not have a strict
                // CLR representation (e.g.: 19/03/1999)
                string inferredDataType = dateString.InferredDataType;

                // Any string typed as something other than a date type, such as "datetime2", gives
                // an unknown value instead of 1 or 0.
                if (!string.IsNullOrEmpty(inferredDataType)
                    && inferredDataType != "date"
                    && inferredDataType != "time"
                    && inferredDataType != "datetime"
                    && inferredDataType != "smalldatetime")
                {
                    return new UnknownSqlExpression();
                }

                // One millisecond is 10000 ticks, so any remainder means precision finer than a
                // millisecond.
                if (string.IsNullOrEmpty(inferredDataType) && date.Ticks % 10000 > 0)
                {
                    // This ensures that .NET Core inputs without data type metadata do not
                    // trigger this date-tagged expression. When a date is formatted in .NET Core,
                    // there are extra ticks which are not present in the date created in .NET,
                    // resulting in string representations with different accuracies.
                    return new IntegerConstantSqlExpression {Value = 0};
                }

                return new IntegerConstantSqlExpression {Value = 1};
            }

            // Non-literal arguments or a wrong argument count yield 0 rather than an unreduced
            // call.
            return new IntegerConstantSqlExpression {Value = 0};
        }
    }
}
