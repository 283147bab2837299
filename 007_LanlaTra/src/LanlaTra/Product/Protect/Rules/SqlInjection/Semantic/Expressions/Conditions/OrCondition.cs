using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;


namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
	/// <summary>
	/// OR logical operator expression.
	/// </summary>
	public class OrCondition : ConditionSqlExpression
	{
		/// <inheritdoc />
		public override string ConditionName { get; set; } = "OR";

		/// <inheritdoc />
		public OrCondition()
		{ }

		/// <summary>
		/// Reduce the expression ('true' OR 'false' => 'true') to a constant. This differs
		/// from <see cref="AndCondition.Reduce"/> notably in that a false
		/// result is auto-assumed rather than unknown at first evaluation.
		/// </summary>
		/// <param name="parameters"></param>
		/// <returns></returns>
		protected override SqlExpression Reduce(ConditionParameters parameters)
		{
			// Starting from false means an OR with no operands reduces to false.
			bool? result = false;
			for (var i = 0; i < parameters.Count; i++)
			{
				if (parameters.TryGetReduced(i, out BooleanConstantSqlExpression value))
				{
					// One true operand makes the result true, whatever follows.
					result = (value.Value ? true : result);
				}
				else
				{
					// An unknown operand makes the result unknown unless a true has already been
					// seen; a later true still restores it, so 'x OR true' reduces to true.
					result = result is true
						? true
						: default(bool?);
				}
			}

			return result.HasValue
				? new BooleanConstantSqlExpression { Value = result.Value }
				: base.Reduce(parameters);
		}
	}
}
