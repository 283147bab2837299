using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    /// <summary>
    /// This condition will tell us to NOT propagate if all of the conditions are met:
    /// 1) The first trace we found is from a header
    /// 2) The incoming parameter was "host"
    /// </summary>
    public class IgnoreHostHeader : IBeforeCreateTraceCondition {
        /// <summary>
        /// Assumes previousTraces is non-empty; the factory always places the event limit check
        /// before this one, which cancels on an empty list. The "host" match ignores case, so
        /// "Host" and "HOST" also cancel.
        /// </summary>
        public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces)
        {
            if (previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.HEADER && context.ParamArray?.Length > 0 &&
                context.ParamArray[0] is string paramString && string.Equals("host", paramString, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }
}
