/*
 * Holds one WHEN…THEN pair as two child expressions. Its Reduce returns the node itself, so
 * CaseControl can find it among the reduced parameters and reduce the pair through
 * TryGetReducedWhen.
 */
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class WhenControl : ControlFlowExpression
    {
        public override string ControlName { get; set; } = "WHEN";

        public override SqlExpression Reduce()
        {
            // CASE expressions directly reduce their own child expressions
            return this;
        }

        public override string ToString()
        {
            // Joins the source text of the children with " THEN " inside parentheses.
            return $"(WHEN {string.Join(" THEN ", Expressions.Select(x => x.Context.Text).ToArray())})";
        }
    }
}
