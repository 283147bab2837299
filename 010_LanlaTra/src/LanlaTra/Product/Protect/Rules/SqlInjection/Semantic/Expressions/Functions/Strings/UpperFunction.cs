namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
	using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
	using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

	/// <summary>
	/// Folds a single constant string argument into a context-free string constant of its upper-case form.
	/// </summary>
	public class UpperFunction : FunctionSqlExpression
	{
		/// <inheritdoc />
		protected override SqlExpression Reduce(FunctionParameters parameters)
		{
			if (parameters.Count == 1 &&
				parameters.TryGetReduced(0, out StringConstantSqlExpression valueStringExpression))
			{
				return new StringConstantSqlExpression { Value = valueStringExpression.Value.ToUpperInvariant() };
			}

			return base.Reduce(parameters);
		}

		/// <inheritdoc />
		public override string FunctionName { get; set; } = "UPPER";
	}
}
