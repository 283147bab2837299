/*
 * Decorates an IProcessingServerManager so that starting processing is timed as a step on the
 * current startup profiler, while shutdown is forwarded without timing.
 */
using DalteNo.DiagnosticTimings;
using DalteNo.Processing;
using NLog;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedProcessingServerManager : IProcessingServerManager
    {
        private readonly IProcessingServerManager _processingServerManager;

        public WrappedProcessingServerManager(IProcessingServerManager processingServerManager)
        {
            _processingServerManager = processingServerManager;
        }

        public void StartProcessing()
        {
            // The step is named "IProcessingServerManager.StartProcessing" via nameof, and the
            // using declaration ends the step when the call returns or throws.
            using var step = StartupTelrarioMiniProfiler.Current.Step(nameof(IProcessingServerManager) + "." + nameof(IProcessingServerManager.StartProcessing));
            _processingServerManager.StartProcessing();
        }

        public void Shutdown() => _processingServerManager.Shutdown();
    }
}
