/*
 * Wraps a ProcessingServerManager so StartProcessing is timed as a step on the current startup
 * profiler.
 */
using DalteNo.Processing;

namespace LanlaTra.DiagnosticTimings;

public class WrappedProcessingServerManager : IProcessingServerManager
{
    private readonly ProcessingServerManager _processingServerManager;

    public WrappedProcessingServerManager(ProcessingServerManager processingServerManager)
    {
        _processingServerManager = processingServerManager;
    }

    public void StartProcessing()
    {
        using (StartupTelrarioMiniProfiler.Current.Step($"{nameof(ProcessingServerManager)}.{nameof(StartProcessing)}"))
        {
            _processingServerManager.StartProcessing();
        }
    }

    /// <summary>
    /// Shutdown is forwarded without a step, so only starting shows up in startup timings.
    /// </summary>
    public void Shutdown()
    {
        _processingServerManager.Shutdown();
    }
}
