using System.Collections.Generic;
using System.Linq;
using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// A composite before trace lookup condition that will ignore a propagation event if any of the
    /// underlying conditions is true.
    /// </summary>
    public class CompositeBeforeTraceLookupCondition : IBeforeTraceLookupCondition
    {
        private readonly IBeforeTraceLookupCondition[] _conditions;

        /// <summary>
        /// Constructs the condition with a set of underlying <see cref="IBeforeTraceLookupCondition"/>.
        /// If any return true, the propagation event is ignored.
        /// </summary>
        /// <param name="conditions">The set of underlying conditions.</param>
        public CompositeBeforeTraceLookupCondition(IEnumerable<IBeforeTraceLookupCondition> conditions)
        {
            // Copied into an array once so each check walks a fixed list; conditions run in the
            // order given.
            _conditions = conditions.ToArray();
        }

        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Stops at the first condition that returns true, so later ones are not evaluated, and
            // their side effects, if any, are skipped.
            for (int i = 0; i < _conditions.Length; i++)
            {
                if (_conditions[i].ShouldCancelPropagation(ref context, target))
                {
                    return true;
                }
            }
            // An empty set of conditions never cancels.
            return false;
        }
    }
}
