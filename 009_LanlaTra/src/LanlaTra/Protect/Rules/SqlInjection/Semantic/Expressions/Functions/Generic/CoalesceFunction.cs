using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// Reduces COALESCE to the first argument that reduces to a non-null constant, scanning left to
    /// right; an argument that does not reduce to a constant stops the scan.
    /// </summary>
    public class CoalesceFunction : FunctionSqlExpression
    {
        private string _functionName = "COALESCE";

        public override string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count > 0)
            {
                // Try to reduce to the first non-null constant
                for (int i = 0; i < parameters.Count; i++)
                {
                    ConstantSqlExpression arg;
                    if (!parameters.TryGetReduced<ConstantSqlExpression>(i, out arg)) {
                        return base.Reduce(parameters);
                    }

                    if (!(arg is Expressions.Constants.NullConstantSqlExpression))
                    {
                        return arg;
                    }
                }

                // No non-null constant was found
                if (parameters.Count > 0)
                {
                    // Reached when every argument was null; a call with no
                    // arguments falls through to the base reduction instead.
                    return new NullConstantSqlExpression();
                }
            }

            return base.Reduce(parameters);
        }
    }
}
