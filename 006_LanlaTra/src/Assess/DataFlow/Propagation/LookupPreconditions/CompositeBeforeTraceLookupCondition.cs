/*
 * Joins several lookup conditions into one and cancels propagation as soon as any of them asks to,
 * checking them in the order given.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class CompositeBeforeTraceLookupCondition : IBeforeTraceLookupCondition
    {
        private readonly IBeforeTraceLookupCondition[] _conditions;

        public CompositeBeforeTraceLookupCondition(IEnumerable<IBeforeTraceLookupCondition> conditions)
        {
            // The sequence is copied into an array once, so later changes to the caller's
            // collection have no effect.
            _conditions = conditions.ToArray();
        }

        #region Implementation of IBeforeTraceLookupCondition
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Stops at the first true; later conditions are not evaluated, and an empty list never
            // cancels.
            for (var i = 0; i < _conditions.Length; i++)
            {
                var cancel = _conditions[i].ShouldCancelPropagation(ref context, target);
                if (cancel)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
