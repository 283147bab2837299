/*
 * Decorates the response analyzer so that each Analyze call runs inside a profiler step, returning
 * the inner analyzer's findings unchanged.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
  using System.Collections.Generic;

  using LanlaTra.Model;
  using LanlaTra.Model.Trace;
  using LanlaTra.Product.Assess.ResponseAnalysis;

  using global::LanlaTra.Instrumentation.DiagnosticTimings;

  public class WrappedResponseAnalyzer : IResponseAnalyzer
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
      // Uses CreateStepMinTiming with true rather than CreateStep. The step is disposed after the
      // inner call returns or throws, so its span covers the whole analysis.
      using var step = _profilerStepFactory.CreateStepMinTiming(nameof(ResponseAnalyzer) + "_" + nameof(Analyze), true);
      return _responseAnalyzer.Analyze(response);
    }
  }
}
