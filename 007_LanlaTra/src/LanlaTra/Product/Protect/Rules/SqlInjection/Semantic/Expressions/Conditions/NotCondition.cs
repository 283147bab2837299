using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
	/// <summary>
	/// NOT unary operator condition.
	/// </summary>
	public class NotCondition : ConditionSqlExpression
	{
		/// <summary>
		/// Expression to become negated.
		/// </summary>
		public SqlExpression Expression { get; set; }

		/// <inheritdoc />
		public override string ConditionName { get; set; } = "NOT";

		/// <inheritdoc />
		public NotCondition()
		{ }

		/// <inheritdoc />
		public NotCondition(SqlExpression expression)
		{
			// Routed through AddExpression so the operand is stored both in Expression and in the
			// base list.
			AddExpression(expression);
		}

		/// <inheritdoc />
		public override FindingContext Context
		{
			// Context is only meaningful once the single operand exists; before that the getter
			// returns default and the setter does nothing.
			get => Expressions.Count == 1 ? Expression.Context : default;
			set
			{
				if (Expressions.Count == 1)
				{
					Expression.Context = value;
				}
			}
		}

		/// <summary>
		/// Add an expression to be negated. In the event the parent expression is already set,
		/// it addresses the type of that expression in-context.
		/// </summary>
		/// <param name="expression"></param>
		public sealed override void AddExpression(SqlExpression expression)
		{
			// Once an operand is held, later expressions go into that operand when it is a
			// container, or are dropped otherwise; NOT never holds more than one operand.
			if (Expressions.Count == 1)
			{
				if (Expressions.Single() is ContainerSqlExpression parent)
				{
					parent.AddExpression(expression);
				}
				return;
			}
			else
			{
				Expression = expression;
			}

			base.AddExpression(expression);
		}

		/// <summary>
		/// Applies logical NOT (!) to boolean-resolved expressions.
		/// </summary>
		/// <param name="parameters"></param>
		/// <returns></returns>
		protected override SqlExpression Reduce(ConditionParameters parameters)
		{
			if (parameters.Count == 1)
			{
				// Only a boolean constant is negated; anything else stays unreduced.
				if (parameters.TryGetReduced(0, out BooleanConstantSqlExpression booleanValue))
				{
					return new BooleanConstantSqlExpression
					{
						Value = !booleanValue.Value
					};
				}
			}
			
			return base.Reduce(parameters);
		}
	}
}
