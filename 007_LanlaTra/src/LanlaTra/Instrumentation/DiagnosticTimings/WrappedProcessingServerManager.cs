/*
 * Decorates an IProcessingServerManager so that StartProcessing runs inside a named step on the
 * current startup profiler, while Shutdown is passed straight through.
 */
using DalteNo.DiagnosticTimings;
using DalteNo.Processing;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedProcessingServerManager: IProcessingServerManager
    {
        private readonly IProcessingServerManager _processingServerManager;

        public WrappedProcessingServerManager(IProcessingServerManager processingServerManager)
        {
            _processingServerManager = processingServerManager;
        }

        public void StartProcessing()
        {
            using (StartupTelrarioMiniProfiler.Current.Step("IProcessingServerManager.StartProcessing"))
            {
                _processingServerManager.StartProcessing();
            }
        }

        /// <summary>
        /// Shutdown opens no profiler step, so only the start of processing shows up in the startup
        /// timings.
        /// </summary>
        public void Shutdown()
        {
            _processingServerManager.Shutdown();
        }
    }
}
