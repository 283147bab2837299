using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Determines if tracing should be cancelled before the PropagationTrace is created
    /// </summary>
    public interface IBeforeCreateTraceCondition
    {
        /// <summary>
        /// Determines if tracing should be cancelled before a new PropagationTrace is created
        /// </summary>
        /// <param name="context">The DataFlowContext</param>
        /// <param name="target">The target object to be traced</param>
        /// <param name="previousTraces">The previous propagation traces for the target object</param>
        bool ShouldCancelPropagation(ref DataFlowContext context, object target, 
            List<AssessTrace> previousTraces);
    }
}
