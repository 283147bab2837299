/*
 * Combines several preconditions into one that cancels propagation as soon as any member asks to,
 * so the whole check is a logical OR evaluated in list order.
 */
using LanlaTra.Instrumentation;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    public class CompositeBeforeTraceLookupCondition : IBeforeTraceLookupCondition
    {
        private readonly IBeforeTraceLookupCondition[] _conditions;

        public CompositeBeforeTraceLookupCondition(IEnumerable<IBeforeTraceLookupCondition> conditions)
        {
            _conditions = conditions.ToArray();
        }

        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataflowContext context, object target)
        {
            // Stops at the first true, so later conditions are not run; an empty list always
            // yields false.
            for (var i = 0; i < _conditions.Length; i++)
            {
                if (_conditions[i].ShouldCancelPropagation(ref context, target))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
