/*
 * Folds UPPER of a single string constant into its upper-case form. Other argument counts,
 * non-string arguments and null constants all fall back to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
	/// <summary>
	/// Represents the "UPPER" function.
	/// </summary>
	public class UpperFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "UPPER";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count != 1)
            {
                return base.Reduce(parameters);
            }

            // A string constant folds to its upper-case form, without context.
            if (parameters.TryGetReduced<StringConstantSqlExpression>(0, out var stringExpression))
            {
                // ToUpperInvariant ignores the current culture, so the folded value is the same on
                // every machine whatever its locale settings.
                return new StringConstantSqlExpression { Value = stringExpression.Value.ToUpperInvariant() };
            }

            return base.Reduce(parameters);
        }

        #endregion
    }
}
