using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class IgnoreHostHeader : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(
            ref DataFlowContext context,
            object target,
            List<AssessTrace> previousTraces)
        {
            // Assumes previousTraces is not empty, which the event limit check run before it
            // ensures.
            var origin = previousTraces[0].TopEvent.InputOriginSourceType;

            // Casting to string here is important. If the key is a numeric int then the call to get the key will
            // throw an exception.
            if (origin == InputOriginSourceType.HEADER &&
                context.ParamArray?.Length > 0 &&
                context.ParamArray[0] is string serverVariableName &&
                string.Equals("host", serverVariableName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }
}
