/*
 * Folds a SQL ASCII call into a constant when its single argument reduces to a string constant:
 * the result is an integer constant holding the code of the first character. Any other call is
 * passed to the base function reduction.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

    public class AsciiFunction : FunctionSqlExpression
    {
        private string functionName = "ASCII";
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
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression stringParam) == true)
                {
                    string str = stringParam.Value;
                    // An empty string has no first character, so it falls through to the base
                    // reduction. ASCII('AB') gives 65, the code of 'A'.
                    if (str.Length >= 1)
                    {
                        return new IntegerConstantSqlExpression()
                        {
                            Value = str[0],
                        };
                    }
                }
            }

            return base.Reduce(parameters);
        }
    }
}
