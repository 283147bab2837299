/*
 * Folds ISDATE(x) into an integer constant of 1 or 0, or into an UnknownSqlExpression when the
 * string's inferred data type rules out a decision. Unlike the other date functions here, it never
 * calls the base Reduce. A wrong argument count or a non-string argument yields 0.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    using System;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    //https://docs.microsoft.com/en-us/sql/t-sql/functions/isdate-transact-sql
    //https://docs.microsoft.com/en-us/sql/t-sql/data-types/constants-transact-sql#Character
    public class IsDateFunction : FunctionSqlExpression
    {
        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        private string _functionName = "ISDATE";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1)
            {
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression str))
                {
                    if (DateTimeOffset.TryParse(str.Value, out DateTimeOffset dt))
                    {
                        string dataType = str.InferredDataType;

                        // A string carrying an explicit type other than date, time, datetime or
                        // smalldatetime gives an unknown result rather than a guess.
                        if (!string.IsNullOrEmpty(dataType) &&
                            dataType != "date" && dataType != "time" && 
                            dataType != "datetime" && dataType != "smalldatetime")
                        {
                            return new UnknownSqlExpression();
                        }

                        // An untyped string with precision below one millisecond yields 0, since
                        // 10000 ticks make one millisecond. For example, "12:00:00.0001" has 1000
                        // leftover ticks and gives 0, while "12:00:00.001" has none and gives 1.
                        if (string.IsNullOrEmpty(dataType) &&
                            dt.Ticks % 10000 > 0)
                        {
                            return new IntegerConstantSqlExpression { Value = 0 };
                        }

                        return new IntegerConstantSqlExpression { Value = 1 };
                    }

                    return new IntegerConstantSqlExpression { Value = 0 };
                }
            }

            // Reached for a wrong argument count or an argument that does not reduce to a string
            // constant.
            return new IntegerConstantSqlExpression { Value = 0 };
        }
    }
}
