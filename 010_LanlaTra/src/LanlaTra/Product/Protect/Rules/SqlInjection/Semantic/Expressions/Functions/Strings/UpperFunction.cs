namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
	using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
	using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

	/// <summary>
	/// Folds a single constant string argument into a context-free copy of that string constant.
	/// </summary>
	public class UpperFunction : FunctionSqlExpression
	{
		/// <inheritdoc />
		protected override SqlExpression Reduce(FunctionParameters parameters)
		{
			if (parameters.Count == 1 &&
				parameters.TryGetReduced(0, out StringConstantSqlExpression valueStringExpression))
			{
				return valueStringExpression.CloneWithoutContext();
			}

			return base.Reduce(parameters);
		}

		/// <inheritdoc />
		public override string FunctionName { get; set; } = "UPPER";
	}
}
