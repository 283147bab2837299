using DalteNo.Policy;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Determines if tracing should be cancelled before looking up previous traces
    /// </summary>
    public interface IBeforeTraceLookupCondition
    {
        /// <summary>
        /// Determines if tracing should be cancelled before looking up previous traces
        /// </summary>
        /// <param name="context">The DataFlowContext</param>
        /// <param name="target">The target object to be traced</param>
        /// <param name="sources">The objects to find traces for in the Traces map.</param>
        bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources);
    }
}
