/*
 * Combines several before-create conditions into one, where propagation is cancelled as soon as
 * any member condition asks for it.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions {
    public class CompositeBeforeCreateTraceCondition : IBeforeCreateTraceCondition {
        private readonly IBeforeCreateTraceCondition[] _conditions;

        public CompositeBeforeCreateTraceCondition(IEnumerable<IBeforeCreateTraceCondition> conditions) {
            _conditions = conditions.ToArray();
        }

        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces) {
            // Conditions are checked in the order given and checking stops at the first one that
            // cancels, so later ones are not called; an empty list never cancels.
            for (int index = 0; index < _conditions.Length; index++) {
                if (_conditions[index].ShouldCancelPropagation(ref context, target, previousTraces)) {
                    return true;
                }
            }

            return false;
        }
    }
}
