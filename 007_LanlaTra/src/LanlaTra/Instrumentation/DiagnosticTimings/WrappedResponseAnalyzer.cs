/*
 * Wraps ResponseAnalyzer so each Analyze call runs inside a profiler step built by the step
 * factory's minimum-timing variant. The inner analyzer's findings are returned unchanged.
 */
using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.ResponseAnalysis;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedResponseAnalyzer: IResponseAnalyzer
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly IResponseAnalyzer _responseAnalyzer;

        public WrappedResponseAnalyzer(IProfilerStepFactory profilerStepFactory, ResponseAnalyzer responseAnalyzer)
        {
            _profilerStepFactory = profilerStepFactory;
            _responseAnalyzer = responseAnalyzer;
        }

        public List<FindingSensors> Analyze(ResponseDefinition response)
        {
            using (_profilerStepFactory.CreateStepMinTiming("ResponseAnalyzer_Analyze", true))
            {
                // Returning from inside the using still disposes the step, so the whole analysis,
                // including building the list, falls within the timed region.
                return _responseAnalyzer.Analyze(response);
            }
        }
    }
}
