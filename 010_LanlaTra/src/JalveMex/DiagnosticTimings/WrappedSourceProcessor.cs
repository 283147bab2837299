/*
 * Decorates SourceProcessor so that each AddSources call, such as the one made at request start by
 * the assess middleware, runs inside a profiler timing step without changing how sources are
 * added.
 */
using LanlaTra.Instrumentation.DiagnosticTimings;
using Microsoft.AspNetCore.Http;

namespace JalveMex.DiagnosticTimings
{
    public class WrappedSourceProcessor : ISourceProcessor
    {
        private readonly ProfilerAssessStepFactory _profilerStepFactory;
        private readonly SourceProcessor _sourceProcessor;

        public WrappedSourceProcessor(ProfilerAssessStepFactory profilerStepFactory, SourceProcessor sourceProcessor)
        {
            _profilerStepFactory = profilerStepFactory;
            _sourceProcessor = sourceProcessor;
        }

        public void AddSources(HttpRequest httpRequest)
        {
            // The using block disposes the step once AddSources returns or throws, so the timed
            // span ends either way.
            using (_profilerStepFactory.CreateStepMinTiming("SourceProcessor_AddSources", true))
            {
                _sourceProcessor.AddSources(httpRequest);
            }
        }
    }
}
