/*
 * Folds TRIM with one argument: a string constant becomes its trimmed copy and a null constant
 * stays null. Other forms go to the base reduction.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
	using System;

	using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
	using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

	public class TrimFunction : FunctionSqlExpression
	{
		/// <inheritdoc />
		protected override SqlExpression Reduce(FunctionParameters parameters)
		{
			if (parameters.Count == 1)
			{
				if (parameters.TryGetReduced(0, out StringConstantSqlExpression inputStringConstantExpression))
				{
					var inputString = inputStringConstantExpression.Value;
					// string.Trim removes white space of every Unicode kind from both ends, so '
					// a b  ' becomes 'a b'.
					var trimmedInputString = inputString.Trim();

					return new StringConstantSqlExpression
					{
						Value = trimmedInputString
					};
				}
				if (parameters.TryGetReduced<NullConstantSqlExpression>(0, out _))
				{
					return new NullConstantSqlExpression();
				}
			}
			return base.Reduce(parameters);
		}

		/// <inheritdoc />
		public override string FunctionName { get; set; } = "TRIM";
	}
}
