/*
 * Combines several creation preconditions into one by asking each in turn and cancelling as soon
 * as any of them says so, so later conditions are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    public class CompositeBeforeCreateTraceCondition : IBeforeCreateTraceCondition
    {
        private readonly IBeforeCreateTraceCondition[] _conditions;

        public CompositeBeforeCreateTraceCondition(IEnumerable<IBeforeCreateTraceCondition> conditions)
        {
            // Copies the sequence once so each evaluation walks a fixed array; an empty sequence
            // means the composite never cancels.
            _conditions = conditions.ToArray();
        }

        public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces)
        {
            for (var i = 0; i < _conditions.Length; i++)
            {
                if (_conditions[i].ShouldCancelPropagation(ref context, target, previousTraces))
                    return true;
            }
            return false;
        }
    }
}
