using System.Collections.Generic;
using System.Linq;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Composite class that allows for multiple IBeforeTraceLookupConditions to be checked via a single method call.
    /// </summary>
    public class CompositeBeforeTraceLookupCondition : IBeforeTraceLookupCondition
    {
        /// <summary>
        /// Copied to an array once so the per-call check loops without re-enumerating the source
        /// sequence.
        /// </summary>
        private readonly IBeforeTraceLookupCondition[] lookupConditions;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="conditions">conditions</param>
        public CompositeBeforeTraceLookupCondition(IEnumerable<IBeforeTraceLookupCondition> conditions)
        {
            this.lookupConditions = conditions.ToArray();
        }

        /// <summary>
        /// Test the conditions against the incoming data. If any asks to cancel, return true
        /// </summary>
        /// <param name="context">data flow context</param>
        /// <param name="target">the target</param>
        /// <returns>true if any condition cancels the propagation, otherwise false</returns>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Conditions run in the order they were added and stop at the first cancel, so cheap
            // or common checks should come first; an empty list never cancels.
            for (var i = 0; i < this.lookupConditions.Length; i++)
            {
                if (this.lookupConditions[i].ShouldCancelPropagation(ref context, target) == true)
                {
                    // found a cancelling condition, stop processing
                    return true;
                }
            }

            // none of the conditions asked to cancel
            return false;
        }
    }
}
