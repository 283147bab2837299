using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    ///     Default HttpRequest.Headers.set_Item implementation on .NET 4 throws null reference exceptions if you try
    ///     to set the "Host" header.
    /// </summary>
    public class IgnoreHostHeader : IBeforeCreateTraceCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target,
            List<AssessTrace> previousTraces)
        {
            // Only the first trace's top event decides the source type, so the list must hold at
            // least one trace.
            switch (previousTraces[0].TopEvent.InputOriginSourceType)
            {
                case InputOriginSourceType.REQUEST_HEADER:
                    // The header name is read from the first parameter; a null or non-string name,
                    // or an empty parameter array, does not cancel.
                    if (context.ParamArray?.Length > 0 && string.Equals("host",
                            context.ParamArray[0] as string,
                            StringComparison.OrdinalIgnoreCase)) return true;
                    break;
            }

            return false;
        }
    }
}
