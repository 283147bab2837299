using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    public interface IBeforeCreateTraceCondition
    {
        bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces);
    }
}
