/*
 * Decorates a processing server manager so that starting processing is timed as a named step in
 * the startup profiler, while shutdown passes straight through untimed.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
  using DalteNo.Processing;

  using global::DalteNo;
  using global::DalteNo.DiagnosticTimings;
  using StackExchange.Profiling;
  public class WrappedProcessingServerManager : IProcessingServerManager
  {
    private readonly IProcessingServerManager _processingServerManager;

    public WrappedProcessingServerManager(IProcessingServerManager processingServerManager)
    {
      _processingServerManager = processingServerManager;
    }

    public void StartProcessing()
    {
      // The step is disposed when the method exits, so its span covers the inner StartProcessing
      // call even if that call throws.
      using var timing = StartupTelrarioMiniProfiler.Current.Step(nameof(IProcessingServerManager) + "." + nameof(StartProcessing));
      _processingServerManager.StartProcessing();
    }

    public void Shutdown()
    {
      _processingServerManager.Shutdown();
    }
  }
}
