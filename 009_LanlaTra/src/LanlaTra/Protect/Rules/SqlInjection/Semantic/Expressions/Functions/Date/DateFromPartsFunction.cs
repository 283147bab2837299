/*
 * Folds a DATEFROMPARTS call into a constant: when all three arguments reduce to number constants,
 * it builds a DateTime and wraps it through StringConstantSqlExpressionHelper with the "date"
 * label, and otherwise it hands the parameters to the base reduction.
 */
using System;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Date
{
    public class DateFromPartsFunction : FunctionSqlExpression
    {
        private string functionName = "DATEFROMPARTS";

        public override string FunctionName
        {
            get { return this.functionName; }
            set { this.functionName = value; }
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only the three-argument form is folded; any other argument count goes straight to
            // the base reduction.
            if (parameters.Count == 3)
            {
                try
                {
                    if (parameters.TryGetReduced(0, out NumberConstantSqlExpression yearExpression))
                    {
                        if (parameters.TryGetReduced(1, out NumberConstantSqlExpression monthExpression))
                        {
                            if (parameters.TryGetReduced(2, out NumberConstantSqlExpression dayExpression))
                            {
                                // Each decimal is truncated to int, so 2024, 2.9, 30 becomes
                                // February 30; the DateTime constructor throws for that, and the
                                // catch below sends the call to the base reduction.
                                var result = new DateTime((int)yearExpression.CoerceToDecimal(), (int)monthExpression.CoerceToDecimal(), (int)dayExpression.CoerceToDecimal());
                                return StringConstantSqlExpressionHelper.CreateExpressionWithDefaultDateTimeFormat(result, "date");
                            }
                        }
                    }
                }
                catch
                {
                    //for invalid ctor params, just treat like function normally
                }
            }

            return base.Reduce(parameters);
        }
    }
}
