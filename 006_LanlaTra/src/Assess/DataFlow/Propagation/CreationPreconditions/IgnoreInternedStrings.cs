/*
 * Cancels trace creation when the target is a string that string.IsInterned finds in the runtime
 * intern pool, such as a literal; null or non-string targets never cancel.
 */
using DalteNo.Logs;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using NLog;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class IgnoreInternedStrings : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            var returnObj = target as string;
            if (returnObj == null) return false;
            var internedString = string.IsInterned(returnObj);
            if (internedString != null)
            {
                return true;
            }
            return false;
        }
    }
}
