/*
 * Folds a CONVERT call into the converted value when its first argument reduces to a data type and
 * its second to a constant, passing an optional numeric third argument as the style. The
 * conversion itself is done by the inherited TryReduce, and any call it cannot fold goes to the
 * base reduction.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class ConvertFunction : BaseConvertFunction
    {
        private string _functionName = "CONVERT";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        protected override SqlExpression Reduce(FunctionSqlExpression.FunctionParameters parameters)
        {
            DataTypeConstantSqlExpression target;
            if (parameters.TryGetReduced<DataTypeConstantSqlExpression>(0, out target))
            {
                ConstantSqlExpression value;
                if (parameters.TryGetReduced<ConstantSqlExpression>(1, out value))
                {
                    int dataStyle = 0;
                    NumberConstantSqlExpression dataStyleExpr;
                    if (parameters.TryGetReduced<NumberConstantSqlExpression>(2, out dataStyleExpr))
                    {
                        // The style is truncated toward zero, so 120.7 becomes 120; without a
                        // numeric third argument it stays 0.
                        dataStyle = (int)(Math.Truncate(dataStyleExpr.CoerceToDecimal()));
                    }

                    SqlExpression expr;
                    if (TryReduce(target, value, dataStyle, out expr))
                    {
                        return expr;
                    }
                }
            }

            return base.Reduce(parameters);
        }
    }
}
