/*
 * Holds one WHEN test and its THEN result; Reduce returns the node unchanged, so the enclosing
 * CASE can reach and reduce both children itself.
 */
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class WhenControl : ControlFlowExpression
    {
        public override string ControlName { get; set; } = "WHEN";

        public override SqlExpression Reduce()
        {
            return this;
        }

        public override string ToString() => "(WHEN " + string.Join(" THEN ", Expressions.Select(expression => expression.Context.Text).ToArray()) + ")";
    }
}
