using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    /// NameValueCollection inherits NameObjectCollectionBase. When you do an indexed get for a NameValueCollection
    /// this key is what is used to build the returned string. We only ignore the keys in this collection that are from
    /// an InputOriginSourceType of SERVER_VARIABLE.
    /// </summary>
    public class IgnoreServerVariableKeys : IBeforeCreateTraceCondition
    {
        public bool ShouldCancelPropagation(
            ref DataFlowContext context,
            object target,
            List<AssessTrace> previousTraces)
        {
            // Cancels for any server-variable origin regardless of the key value, so other sources
            // keep their keys tracked.
            return previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE;
        }
    }
}
