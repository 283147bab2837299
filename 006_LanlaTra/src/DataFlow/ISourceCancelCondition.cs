using DalteNo.Policy;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Describes conditions under which a source action should be cancelled.
    /// </summary>
    public interface ISourceCancelCondition
    {
        /// <summary>
        /// Determines if current sensor action should be cancelled.
        /// </summary>
        /// <param name="rule">The rules which determines the source action.</param>
        /// <param name="context">The DataFlowContext.</param>
        /// <returns>True if the source action should be cancelled, false otherwise.</returns>
        bool ShouldCancelSource(SourceRule rule, ref DataFlowContext context);
    }
}
