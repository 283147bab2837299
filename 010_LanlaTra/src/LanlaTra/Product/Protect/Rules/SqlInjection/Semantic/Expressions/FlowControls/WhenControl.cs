/*
 * A WHEN branch that reduces to itself, so TryGetReducedWhen can still find it. It prints as its
 * children's text joined by THEN.
 */
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class WhenControl : ControlFlowExpression
    {
        public override string ControlName { get; set; } = "WHEN";

        public override SqlExpression Reduce()
        {
            return this;
        }

        public override string ToString()
        {
            return "(WHEN " + string.Join(" THEN ", Expressions.Select(x => x.Context.Text).ToArray()) + ")";
        }
    }
}
