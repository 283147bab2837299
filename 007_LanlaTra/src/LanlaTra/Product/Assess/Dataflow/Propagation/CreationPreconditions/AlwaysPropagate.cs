/*
 * Reports that trace creation should be cancelled only when there are no previous traces; with one
 * or more previous traces it lets propagation go ahead.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    public class AlwaysPropagate : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces)
        {
            if (previousTraces.Count == 0)
                return true;
            return false;
        }
    }
}
