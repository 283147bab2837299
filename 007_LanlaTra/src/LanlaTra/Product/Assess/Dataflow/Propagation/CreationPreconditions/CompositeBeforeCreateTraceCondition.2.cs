/*
 * Combines several trace-creation preconditions into one, cancelling propagation as soon as any of
 * them asks to; with no conditions it never cancels.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class CompositeBeforeCreateTraceCondition : IBeforeCreateTraceCondition
    {
        private readonly IBeforeCreateTraceCondition[] _conditions;

        public CompositeBeforeCreateTraceCondition(IEnumerable<IBeforeCreateTraceCondition> conditions)
        {
            _conditions = conditions.ToArray();
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Conditions run in the given order and stop at the first true, so later ones are
            // skipped and see any changes earlier ones made to the by-ref context.
            for (var i = 0; i < _conditions.Length; i++)
            {
                if (_conditions[i].ShouldCancelPropagation(ref context, target, previousTraces))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
