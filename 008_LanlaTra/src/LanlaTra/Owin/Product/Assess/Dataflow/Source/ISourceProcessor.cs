using Microsoft.Owin;

namespace LanlaTra.Owin.Product.Assess.Dataflow.Source
{
    /// <summary>
    /// Interface for source processor.
    /// </summary>
    public interface ISourceProcessor
    {
        /// <summary>
        /// Registers values from the incoming request as dataflow sources so they can be tracked.
        /// </summary>
        void AddSources(IOwinRequest httpRequest);
    }
}
