/*
 * Folds TRIM with exactly one argument. A string constant becomes a new constant with leading and
 * trailing whitespace removed, and a null constant stays null. Anything else goes to the base
 * reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
	/// <summary>
	/// Represents the "TRIM" function.
	/// </summary>
	public class TrimFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "TRIM";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count != 1)
            {
                return base.Reduce(parameters);
            }

            if (parameters.TryGetReduced<StringConstantSqlExpression>(0, out var stringExpression))
            {
                var str = stringExpression.Value;
                return new StringConstantSqlExpression {Value = str.Trim()};
            }

            // This check is tried only after the string check fails, so TRIM(NULL) folds to a
            // fresh null constant.
            if (parameters.TryGetReduced<NullConstantSqlExpression>(0, out _))
            {
                return new NullConstantSqlExpression();
            }

            return base.Reduce(parameters);
        }

        #endregion
    }
}
