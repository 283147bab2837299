using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    ///    Skip propagation if the target is an interned string
    /// </summary>
    public class IgnoreInternedStrings : IBeforeCreateTraceCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // A string that is interned is shared across the process, so tracking it would tag
            // every use of that literal, not just this request's data.
            return target is string targetString && string.IsInterned(targetString) != null;
        }
    }
}
