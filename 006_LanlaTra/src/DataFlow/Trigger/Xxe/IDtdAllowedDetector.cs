using LanlaTra.DataFlow;

namespace LanlaTra.DataFlow.Trigger.Xxe
{
    /// <summary>
    /// Interface that determines if DTDs are allowed in the method we are currently processing.
    /// </summary>
    public interface IDtdAllowedDetector
    {
        /// <summary>
        /// Is DTD processing allowed in the method we are currently processing.
        /// </summary>
        /// <param name="context">The DataFlowContext.</param>
        /// <returns>True if DTD processing is allowed, false otherwise.</returns>
        bool IsXxeAllowed(ref DataFlowContext context);
    }
}
