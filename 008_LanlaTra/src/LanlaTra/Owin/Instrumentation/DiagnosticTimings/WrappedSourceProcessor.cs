using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Owin.Product.Assess.Dataflow.Source;
using Microsoft.Owin;

namespace LanlaTra.Owin.Instrumentation.DiagnosticTimings
{
    /// <summary>
    /// Modifications to the SourceProcessor with sensor timing utilities.
    /// </summary>
    public class WrappedSourceProcessor : ISourceProcessor
    {
        private readonly ProfilerAssessStepFactory _profilerStepFactory;

        /// <summary>
        /// This wrapper implements the same interface as the processor it delegates to, so it can
        /// be registered in its place.
        /// </summary>
        private readonly SourceProcessor _sourceProcessor;

        /// <summary>
        /// Creates a new instance of the WrappedSourceProcessor.
        /// </summary>
        /// <param name="profilerStepFactory"></param>
        /// <param name="sourceProcessor"></param>
        public WrappedSourceProcessor(ProfilerAssessStepFactory profilerStepFactory, SourceProcessor sourceProcessor)
        {
            _profilerStepFactory = profilerStepFactory;
            _sourceProcessor = sourceProcessor;
        }

        /// <summary>
        /// Wraps the AddSources method with utilities for timing.
        /// </summary>
        /// <param name="httpRequest">The OwinRequest.</param>
        public void AddSources(IOwinRequest httpRequest)
        {
            // The step name is the key this timing is reported under. The using ends the step even
            // when AddSources throws.
            using (_profilerStepFactory.CreateStepMinTiming("SourceProcessor_AddSources", true))
            {
                _sourceProcessor.AddSources(httpRequest);
            }
        }
    }
}
