/*
 * Reduces CONVERT(type, value[, style]) through TryReduce from BaseConvertFunction, passing the
 * style as an int. If the type and value reduce but the conversion fails, the result is unknown
 * and keeps the value's context. If they don't reduce, the result is unknown with no context; base
 * Reduce is never called.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// More info at https://docs.microsoft.com/en-us/sql/t-sql/functions/date-and-time-data-types-and-functions-transact-sql-convert.
    /// </summary>
    public class ConvertFunction : BaseConvertFunction
    {
        public override string FunctionName { get; set; } = "CONVERT";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.TryGetReduced(0, out DataTypeConstantSqlExpression dataType)
                && parameters.TryGetReduced(1, out ConstantSqlExpression value))
            {
                var style = 0;
                if (parameters.TryGetReduced(2, out NumberConstantSqlExpression styleExpression))
                {
                    // Truncation goes toward zero, so a style of 120.9 gives 120 and -1.5 gives
                    // -1; without a numeric third argument the style stays 0.
                    style = (int)Math.Truncate(styleExpression.CoerceToDecimal());
                }

                if (TryReduce(dataType, value, style, out SqlExpression expression))
                {
                    return expression;
                }

                return new UnknownSqlExpression { Context = value.Context };
            }

            return new UnknownSqlExpression();
        }
    }
}
