/*
 * Cancels trace creation exactly when there are no previous traces, so propagation goes ahead
 * whenever at least one earlier trace exists.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class AlwaysPropagate : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            return previousTraces.Count == 0;
        }
    }
}
