using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    /// This is used for string builder replace,
    /// since we usually don't want to propagate if theres already tags on the object.
    /// </summary>
    public class AlwaysPropagate : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Despite its name, this cancels when there are no previous traces; in every other
            // case it allows propagation.
            if (previousTraces.Count == 0)
            {
                return true;
            }

            return false;
        }
    }
}
