/*
 * Cancels propagation only when there are no previous traces, so a trace is created whenever at
 * least one earlier trace exists.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
    public class AlwaysPropagate : IBeforeCreateTraceCondition
    {

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            if (previousTraces.Count == 0)
            {
                // For example, zero previous traces returns true, and one or more returns false.
                return true;
            }
            return false;
        }
    }
}
