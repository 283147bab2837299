/*
 * Folds a SQL CHAR call with one numeric constant argument into a one-character string constant.
 * Codes outside the accepted range become a NULL constant. Calls of any other shape go to the base
 * function reduction.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using System;

    public class CharFunction : FunctionSqlExpression
    {
        private string functionName = "CHAR";
        public override string FunctionName
        {
            get
            {
                return this.functionName;
            }
            set
            {
                this.functionName = value;
            }
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count == 1)
            {
                if (parameters.TryGetReduced(0, out NumberConstantSqlExpression numberParam) == true)
                {
                    // The value is truncated toward zero before the range check. CHAR(65.9) gives
                    // "A", and CHAR(-0.5) truncates to 0, which passes.
                    decimal num = Math.Truncate(numberParam.CoerceToDecimal());
                    if ((num >= 0) && (num <= 255))
                    {
                        Char value = (Char)num;
                        StringConstantSqlExpression cse = new StringConstantSqlExpression();
                        cse.Value = value.ToString() ?? "";
                        return cse;
                    }
                    else
                    {
                        // Codes outside 0 to 255, such as 256 or -1, are folded to NULL rather
                        // than being left unreduced.
                        return new NullConstantSqlExpression();
                    }
                }
            }

            return base.Reduce(parameters);
        }
    }
}
