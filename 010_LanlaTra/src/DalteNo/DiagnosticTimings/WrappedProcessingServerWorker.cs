/*
 * Wraps a processing server worker so that starting it is timed as a named profiling step, while
 * its state properties and completion wait pass straight through to the wrapped worker.
 */
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;
using StackExchange.Profiling;

namespace DalteNo.DiagnosticTimings
{
    public class WrappedProcessingServerWorker : IProcessingServerWorker
    {
        private readonly IProcessingServerWorker _processingServerWorker;

        public string InstanceId => _processingServerWorker.InstanceId;

        public bool IsProcessing => _processingServerWorker.IsProcessing;

        public int ErrorStreak => _processingServerWorker.ErrorStreak;

        public bool IsActive => _processingServerWorker.IsActive;

        public WrappedProcessingServerWorker(IProcessingServerWorker processingServerWorker)
        {
            _processingServerWorker = processingServerWorker;
        }

        public void StartProcessing(CancellationToken cancellationToken)
        {
            // The step name includes InstanceId so each worker is timed separately; the step
            // closes when StartProcessing returns, not when processing finishes.
            using (StartupTelrarioMiniProfiler.Current.Step($"IProcessingServerWorker.StartProcessing.{InstanceId}"))
            {
                _processingServerWorker.StartProcessing(cancellationToken);
            }
        }

        /// <summary>
        /// Not timed.
        /// </summary>
        public Task WaitForCompletion()
        {
            return _processingServerWorker.WaitForCompletion();
        }

    }
}
