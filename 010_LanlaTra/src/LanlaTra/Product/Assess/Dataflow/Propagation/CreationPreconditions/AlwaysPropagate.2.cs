/*
 * Cancels trace creation only when the previous-trace list is empty, so propagation goes ahead
 * whenever at least one earlier trace exists.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class AlwaysPropagate : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(
            ref DataFlowContext context,
            object target,
            List<AssessTrace> previousTraces)
        {
            // An empty list means there is no tracked input to carry forward.
            if (previousTraces.Count == 0)
            {
                return true;
            }

            return false;
        }
    }
}
