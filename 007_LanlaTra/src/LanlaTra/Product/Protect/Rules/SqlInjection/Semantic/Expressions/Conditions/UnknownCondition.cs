namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
	/// <summary>
	/// Unknown logical operator type
	/// </summary>
	public class UnknownCondition : ConditionSqlExpression
	{
		/// <inheritdoc />
		public sealed override string ConditionName { get; set; } = "UNKNOWN";

		/// <inheritdoc />
		public UnknownCondition()
		{ }

		/// <summary>
		/// Wrapping the name in '?' marks the operator as unrecognized; for example, 'XOR' becomes
		/// '?XOR?'.
		/// </summary>
		public UnknownCondition(string condition)
		{
			ConditionName = $"?{condition}?";
		}

		/// <summary>
		/// Reduces to an unknown expression.
		/// </summary>
		/// <returns></returns>
		public sealed override SqlExpression Reduce()
		{
			// Always unknown, whatever the operands are, so conditions built on this one cannot be
			// folded to constants.
			return new UnknownSqlExpression();
		}
	}
}
