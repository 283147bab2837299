/*
 * Folds a one-argument YEAR call into an integer constant when the argument reduces to a constant
 * date. A string is parsed with DateTimeOffset.TryParse, and a number is converted through
 * DateFunctionsHelper. Any other input falls back to the base reduction, including a wrong
 * argument count or a value that cannot be parsed or converted.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Helpers;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/ms186313.aspx
    /// </summary>
    public class YearFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "YEAR";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1)
            {
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression stringConstant))
                {
                    // This overload of TryParse takes no format provider and parses with the
                    // current culture, so whether a string counts as a date can depend on host
                    // settings.
                    if (DateTimeOffset.TryParse(stringConstant.Value, out DateTimeOffset dateTimeOffset))
                    {
                        return new IntegerConstantSqlExpression
                        {
                            Value = dateTimeOffset.Year
                        };
                    }
                }
                if (parameters.TryGetReduced(0, out NumberConstantSqlExpression numberConstant))
                {
                    if (DateFunctionsHelper.TryConvertNumericToDateTime(numberConstant.CoerceToDecimal(), out DateTimeOffset dateTimeOffset))
                    {
                        return new IntegerConstantSqlExpression
                        {
                            Value = dateTimeOffset.Year
                        };
                    }
                }
            }
            return base.Reduce(parameters);
        }
    }
}
