using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using DalteNo.TeamServerMessages.Finding.Event;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    ///    Skip propagation if the keys to access the server variables collection are the top event.
    ///    In IIS we need to ignore the access to InputOriginSourceType.SERVER_VARIABLE because
    ///    it's not used for attacks.
    /// </summary>
    public class IgnoreServerVariableKeys : IBeforeCreateTraceCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Any trace whose first top event came from a server variable is cancelled, regardless
            // of the target value.
            return previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE;
        }
    }
}
