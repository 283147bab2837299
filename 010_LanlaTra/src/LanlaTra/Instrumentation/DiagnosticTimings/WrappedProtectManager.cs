/*
 * Decorates the protect manager so that each request-phase callback runs inside a profiler step.
 * When enabled, a stopwatch also runs, and its elapsed milliseconds are summed into the request's
 * protect context metadata. Initialize, Configure and ShouldIgnoreEvent forward without timing,
 * and OnRequestEnd gets a profiler step but no stopwatch. The enable flag is read once at
 * construction, so later config changes do not switch the stopwatch on or off for this instance.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;

  using DalteNo.Configurations;
  using DalteNo.Logs;
  using DalteNo.TeamServerMessages.AppCreate;
  using LanlaTra.Model;
  using LanlaTra.Product.Protect;
  using LanlaTra.Product.Protect.Rules;
  using LanlaTra.Product.Protect.StructuredDataParsing;

  using global::LanlaTra.Instrumentation.DiagnosticTimings;

  public class WrappedProtectManager : IProtectManager
  {
    private readonly IProfilerStepFactory _profilerStepFactory;
    private readonly ProtectManager _protectManager;
    private readonly bool _performanceTimingsEnabled;

    public WrappedProtectManager(ProfilerProtectStepFactory profilerStepFactory,
                                 ProtectManager protectManager,
                                 IConfiguration configuration)
    {
      _profilerStepFactory = profilerStepFactory;
      _protectManager = protectManager;

      // Both protect and the performance-metrics feature flag must be true; if either is false,
      // every PerformanceTimer created by this instance is a no-op.
      _performanceTimingsEnabled = configuration.GetBoolValue("protect.enable")
                                   && configuration.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
    }

    public void Initialize(ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
    {
      _protectManager.Initialize(protectSettings, appProtectSettings);
    }

    public void Configure(IConfiguration config, ProtectSettings protect, AppProtectSettings appProtectSettings)
    {
      _protectManager.Configure(config, protect, appProtectSettings);
    }

    public void OnRequestStart(ProtectInfo protectInfo)
    {
      // Using declarations dispose in reverse order at method exit, so the timer writes its
      // metadata first and then the profiler step closes.
      using var step = _profilerStepFactory.CreateStep(nameof(ProtectManager) + "_" + nameof(OnRequestStart));
      using PerformanceTimer timer = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
      {
        _protectManager.OnRequestStart(protectInfo);
      }
    }

    public void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response)
    {
      // There is no PerformanceTimer here, so time spent in end-of-request processing is not added
      // to the analysis metadata.
      using var step = _profilerStepFactory.CreateStep(nameof(ProtectManager) + "_" + nameof(OnRequestEnd));
      _protectManager.OnRequestEnd(protectInfo, response);
    }

    public void OnParametersResolved(ProtectInfo protectInfo, IEnumerable<(string, IList<string>)> parameters)
    {
      using var step = _profilerStepFactory.CreateStep(nameof(ProtectManager) + "_" + nameof(OnParametersResolved));
      using PerformanceTimer timer = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
      {
        _protectManager.OnParametersResolved(protectInfo, parameters);
      }
    }

    public void OnBodyInputsReceived(ProtectInfo protectInfo, IEnumerable<StructuredDataInputPart> inputs)
    {
      using var step = _profilerStepFactory.CreateStep(nameof(ProtectManager) + "_" + nameof(OnBodyInputsReceived));
      using PerformanceTimer timer = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
      {
        _protectManager.OnBodyInputsReceived(protectInfo, inputs);
      }
    }

    public void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames)
    {
      using var step = _profilerStepFactory.CreateStep(nameof(ProtectManager) + "_" + nameof(OnFileUploadsResolved));
      using PerformanceTimer timer = new PerformanceTimer(_performanceTimingsEnabled, protectInfo.ProtectContext);
      {
        _protectManager.OnFileUploadsResolved(protectInfo, fileNames);
      }
    }

    public bool ShouldIgnoreEvent()
    {
      return _protectManager.ShouldIgnoreEvent();
    }

    /// <summary>
    /// Used only in using declarations; with timings disabled it holds neither a context nor a
    /// stopwatch, so no Stopwatch is created for that call.
    /// </summary>
    private readonly struct PerformanceTimer : IDisposable
    {
      private readonly bool _performanceTimingsEnabled;
      private readonly IProtectContext _protectContext;
      private readonly Stopwatch _timer;

      public PerformanceTimer(bool performanceTimingsEnabled, IProtectContext protectContext)
      {
        _performanceTimingsEnabled = performanceTimingsEnabled;
        // The context and stopwatch are kept only when enabled; otherwise both stay null so that
        // Dispose returns early.
        _protectContext = performanceTimingsEnabled ? protectContext : default;
        _timer = performanceTimingsEnabled ? Stopwatch.StartNew() : default;
      }

      public void Dispose()
      {
        // This also guards against a null context passed in while enabled, in which case the
        // elapsed time is dropped.
        if (!_performanceTimingsEnabled || _timer == null || _protectContext == null)
        {
          return;
        }

        _timer.Stop();
        const string key = "Performance.Timings.Source.Analysis";

        // Several callbacks can run in one request, so their times accumulate. For example, 1.5 ms
        // from OnRequestStart plus 2.25 ms from OnParametersResolved leaves 3.75 under this key.
        if (_protectContext.TryGetMetadata(key, out double existingTime))
        {
          _protectContext.AddOrUpdateMetadata(key, existingTime + _timer.Elapsed.TotalMilliseconds);
        }
        else
        {
          _protectContext.AddOrUpdateMetadata(key, _timer.Elapsed.TotalMilliseconds);
        }
      }
    }
  }
}
