/*
 * Cancels propagation of any key read through BaseGetKey whenever the first previous trace's top
 * event came from a server variable, regardless of the returned value.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    public class IgnoreServerVariableKeys : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces)
        {
            return previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE;
        }
    }
}
