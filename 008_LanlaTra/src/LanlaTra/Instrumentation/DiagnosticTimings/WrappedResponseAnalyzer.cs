/*
 * Decorates a ResponseAnalyzer so each Analyze call runs inside a profiler step and returns the
 * inner findings unchanged.
 */
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.ResponseAnalysis;
using System.Collections.Generic;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedResponseAnalyzer : IResponseAnalyzer
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly IResponseAnalyzer _responseAnalyzer;

        public WrappedResponseAnalyzer(
            IProfilerStepFactory profilerStepFactory,
            ResponseAnalyzer responseAnalyzer
        )
        {
            _profilerStepFactory = profilerStepFactory;
            _responseAnalyzer = responseAnalyzer;
        }

        public List<FindingSensors> Analyze(ResponseDefinition response)
        {
            // Uses the factory's minimum-timing variant, leaving to the factory how short steps
            // are handled. The using declaration closes the step after Analyze returns or throws,
            // so the step spans the whole analysis.
            using var step = _profilerStepFactory.CreateStepMinTiming(nameof(ResponseAnalyzer) + "_" + nameof(Analyze), true);
            return _responseAnalyzer.Analyze(response);
        }
    }
}
