/*
 * Folds CHOOSE into a new string constant when its leading index reduces to a number and the
 * selected argument reduces to a string. Every other case goes to the base reduction.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    using System;
    using Constants;
    /// <summary>
    /// CHOOSE SQL functions.
    /// </summary>
    public class ChooseFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "CHOOSE";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count >= 2)
            {
               if (parameters.TryGetReduced(0, out NumberConstantSqlExpression index) == true)
               {
                   // The truncated index is used directly as the parameter position, because
                   // position 0 holds the index itself. For example, CHOOSE(2.7, 'a', 'b') gives
                   // 2, and Count 3 > 2 selects 'b'.
                   var appliedIndex = (int) Math.Truncate(index.CoerceToDecimal());
                   if (parameters.Count > appliedIndex)
                   {
                       if (parameters.TryGetReduced(appliedIndex,
                               out StringConstantSqlExpression indexValue) == true)
                       {
                           return new StringConstantSqlExpression {Value = indexValue.Value};
                       }
                   }
               }
            }

            return base.Reduce(parameters);
        }
    }
}
