/*
 * Times the two source-processing calls by running each call on the inner SourceProcessor inside a
 * named profiler step, and passes the arguments through unchanged.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.DiagnosticTimings;
using JalveMex.Product.Assess;
using Microsoft.AspNetCore.Http;
namespace JalveMex.Instrumentation.DiagnosticTimings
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
            // The step is disposed when the using block ends, so its timing covers only the inner
            // call, even if that call throws.
            using (_profilerStepFactory.CreateStepMinTiming("SourceProcessor_AddSources"))
            {
                _sourceProcessor.AddSources(httpRequest);
            }
        }

        public void AddSource(string ruleName, ref DataflowContext context, object source)
        {
            using (_profilerStepFactory.CreateStepMinTiming("SourceProcessor_AddSource"))
            {
                // The context is passed by reference, so changes the inner processor makes to it
                // reach the caller.
                _sourceProcessor.AddSource(ruleName, ref context, source);
            }
        }
    }
}
