/*
 * Folds a SQL OR to a boolean constant when its reduced operands decide it, and otherwise defers
 * to the base reduction.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions
{
    /// <summary>
    /// A binary SQL expression type that represents the boolean OR operator.
    ///
    /// Example: OR as in X || Y
    /// </summary>
    public class OrCondition : ConditionSqlExpression
    {
        protected override SqlExpression Reduce(ConditionParameters parameters)
        {
            // A TRUE operand sets true at any position, and a non-constant operand sets null
            // unless true was already seen. (x, TRUE) folds to TRUE, (FALSE, x) stays unreduced,
            // and no operands give FALSE.
            bool? boolean = false;
            for (var i = 0; i < parameters.Count; i++)
            {
                if (parameters.TryGetReduced<BooleanConstantSqlExpression>(i, out var b))
                {
                    if (b.Value)
                    {
                        boolean = true;
                    }

                    continue;
                }

                boolean = boolean == true ? boolean : null;
            }

            switch (boolean)
            {
                case bool r:
                {
                    return new BooleanConstantSqlExpression { Value = r };
                }

                default:
                    return base.Reduce(parameters);
            }
        }

        public override string ConditionName { get; set; } = "OR";
    }
}
