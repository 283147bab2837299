/*
 * Cancels propagation of a trace whose first earlier trace came from an HTTP header when the
 * call's first argument is the header name "host" in any letter case; in every other case
 * propagation goes ahead.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.DataFlow.Propagator;
using LanlaTra.Sensors.Model;
using System;
using System.Collections.Generic;

namespace LanlaTra.DataFlow.Propagator
{
    /// <summary>
    /// Customers are reporting an XSS for the Host Header.
    /// We're closing the gap on that by ignoring the host header.
    /// </summary>
    public class IgnoreHostHeader : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Only the first earlier trace is inspected, so a header origin recorded on a later
            // trace does not cause a cancel.
            InputOriginSourceType sourceType = previousTraces[0].TopEvent.InputOriginSourceType;
            if (sourceType == InputOriginSourceType.HttpHeader)
            {
                if (context.ParamArray is object && context.ParamArray.Length > 0)
                {
                    // A first argument that is not a string becomes null here, which compares
                    // unequal to "host" and lets propagation continue.
                    string param = context.ParamArray[0] as string;
                    if (String.Equals("host", param, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
