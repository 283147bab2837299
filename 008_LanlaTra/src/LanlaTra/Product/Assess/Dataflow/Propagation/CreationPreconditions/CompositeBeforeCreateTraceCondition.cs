/*
 * Combines several trace-creation preconditions into one that cancels propagation when any of them
 * asks to.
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
            // Copied to an array once at construction, so an empty sequence gives a composite that
            // never cancels.
            _conditions = conditions.ToArray();
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            for (int i = 0; i < _conditions.Length; i++)
            {
                // Stops at the first true in the given order, so later conditions are not called;
                // context passes by ref, so earlier changes reach later checks.
                if (_conditions[i].ShouldCancelPropagation(ref context, target, previousTraces))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
