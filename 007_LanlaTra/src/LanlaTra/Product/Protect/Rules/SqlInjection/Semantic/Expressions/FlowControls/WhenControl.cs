/*
 * A WHEN branch that stays whole when reduced, so its parent CASE can read both operands.
 */
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class WhenControl : ControlFlowExpression
    {
        public override SqlExpression Reduce()
        {
            return this;
        }

        public override string ControlName { get; set; } = "WHEN";

        public override string ToString()
        {
            // Two children "a" and "b" print as "(WHEN a THEN b)".
            return "(" + "WHEN " + string.Join(" THEN ", Expressions.Select(x => x.Context.Text).ToArray()) + ")";
        }
    }
}
