/*
 * Combines several cancellation conditions into one: the constructor copies the given sequence to
 * an array, and ShouldCancelPropagation asks each condition in order, stopping at the first that
 * cancels.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    /// This is a composition class of IBeforeCreateTraceConditions
    /// If *any* of them return true, then the propagation is cancelled.
    /// </summary>
    public class CompositeBeforeCreateTraceCondition : IBeforeCreateTraceCondition
    {
        /// <summary>
        /// Fixed at construction, so later changes to the source sequence are not seen here.
        /// </summary>
        private readonly IBeforeCreateTraceCondition[] _conditions;

        public CompositeBeforeCreateTraceCondition(IEnumerable<IBeforeCreateTraceCondition> conditions)
        {
            this._conditions = conditions.ToArray();
        }

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            for (int i = 0; i < this._conditions.Length; i++)
            {
                // Short-circuits, so conditions after the first true one are not called; an empty
                // array never cancels.
                if (this._conditions[i].ShouldCancelPropagation(ref context, target, previousTraces))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
