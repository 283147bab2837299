/*
 * Wraps another response analyzer so that each Analyze call runs inside a profiler timing step.
 * The analysis itself is delegated unchanged and its result is returned as is. The constructor
 * accepts the concrete ResponseAnalyzer but keeps it only through the interface.
 */
using System.Collections.Generic;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.DiagnosticTimings
{
    public class WrappedAspNetResponseAnalyzer : IResponseAnalyzer
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly IResponseAnalyzer _responseAnalyzer;

        public WrappedAspNetResponseAnalyzer(IProfilerStepFactory profilerStepFactory, ResponseAnalyzer responseAnalyzer)
        {
            _profilerStepFactory = profilerStepFactory;
            _responseAnalyzer = responseAnalyzer;
        }

        public List<FindingSensors> Analyze(ResponseDefinition response)
        {
            // The step is disposed when the using block exits, even if the delegated call throws,
            // so the timing ends right after the wrapped analysis.
            using (_profilerStepFactory.CreateStepMinTiming("ResponseAnalyzer_Analyze", true))
            {
                return _responseAnalyzer.Analyze(response);
            }
        }
    }
}
