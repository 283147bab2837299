/*
 * Combines several trace-creation preconditions into one, cancelling propagation as soon as any of
 * them asks to cancel. The conditions are asked in the order given to the constructor, and the
 * same context, target and trace list are passed to each.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class CompositeBeforeCreateTraceCondition : IBeforeCreateTraceCondition
    {
        private readonly IBeforeCreateTraceCondition[] _conditions;

        public CompositeBeforeCreateTraceCondition(IEnumerable<IBeforeCreateTraceCondition> conditions)
        {
            // The sequence is copied to an array once, so later changes to the source do not
            // affect this composite.
            _conditions = conditions.ToArray();
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            for (var i = 0; i < _conditions.Length; ++i)
            {
                // The first condition that cancels stops the loop, so later conditions are not
                // consulted; an empty composite never cancels.
                if (_conditions[i].ShouldCancelPropagation(ref context, target, previousTraces))
                    return true;
            }
            return false;
        }
    }
}
