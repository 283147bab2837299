using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using NLog;
using System;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    /// Added to aid in performance in ASP.NET MVC sites that access the host header.
    /// Each access of this header invokes a method that looks up the value from the server request context.
    /// Because the server request context access is a server variable, we can receive many unique sub values.
    /// This is because the host:port is passed in a value.
    /// This can result in many many unique traces, each of which indicates the same thing when building the event summary.
    /// Because of this, there was a performance impact in the event summary builder as it had to loop through all the traces.
    /// We rarely care about this value, so we can ignore this method call exit.
    /// </summary>
    public class IgnoreHostHeader : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Only the first previous trace's top event is checked, so the list must be non-empty;
            // an empty list throws here.
            if (previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.REQUEST_HEADER_VALUE)
            {
                var paramArray = context.ParamArray;
                // ParamArray can be null or empty for header lookups with no argument; with no
                // name to compare, the trace is kept.
                if (paramArray != null && paramArray.Length > 0)
                {
                    // A non-string first argument yields null, which never equals "host", so
                    // propagation goes ahead.
                    var parameterName = context.ParamArray[0] as string;
                    // The match ignores case, so "Host" and "HOST" are also dropped.
                    if (string.Equals("host", parameterName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
