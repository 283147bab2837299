using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Wrappers;
using NLog;

namespace LanlaTra.Diagnostics
{
    /// <summary>
    /// Implements a server interface that can be used receive diagnostic messages from
    /// sensors and profilers.
    /// </summary>
    public class DiagnosticsListener : IDiagnosticsListener
    {
        private readonly CancellationTokenSource _cancellationToken = new CancellationTokenSource();
        private readonly IReadOnlyCollection<IProcessingServerWorker> _workers;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DiagnosticsListener));
        private bool _started;

        private const int WorkerCount = 2;

        /// <summary>
        /// Creates a new instance that can be started using the <see cref="Start"/> method.
        /// </summary>
        /// <param name="server">The server that initializes a diagnostic listening process.</param>
        /// <param name="taskWrap">Utilized to retrieve the next diagnostic event.</param>
        /// <param name="randomWrap">Utilized to determine retry timeouts after a failed validation attempt.</param>
        public DiagnosticsListener(
            IDiagnosticsListenerProcessingServer server,
            ITaskWrap taskWrap,
            IRandomWrap randomWrap)
        {
            _workers = CreateWorkers(server, taskWrap, randomWrap).ToList();
        }

        /// <summary>
        /// Lazy sequence: the constructor materializes it with ToList, so each worker is created
        /// exactly once and the same instances are started and later awaited.
        /// </summary>
        private static IEnumerable<IProcessingServerWorker> CreateWorkers(
            IDiagnosticsListenerProcessingServer server,
            ITaskWrap taskWrap,
            IRandomWrap randomWrap)
        {
            for (var i = 0; i < WorkerCount; ++i)
            {
                // Names workers after the server with an index, e.g. "Diag[0]" and "Diag[1]" for a
                // server named "Diag".
                var workerName = string.Format("{0}[{1}]", server.Name, i);
                yield return new ProcessingServerWorker(workerName, server, taskWrap, randomWrap);
            }
        }

        /// <summary>
        /// Server start method. It will initiate the first session with all of the diagnostic profilers.
        /// </summary>
        public void Start()
        {
            // Start is one-shot. Once Shutdown cancels the shared token, it cannot be reset, so a
            // restart would hand workers an already-cancelled token.
            if (_started)
            {
                throw new System.Exception("The diagnostic listener has already started processing, and cannot be started again.");
            }
            _started = true;

            Logger.Debug(() => string.Format("Starting '{0}' diagnostic listening servers.", _workers.Count));
            var workerIds = new HashSet<string>();
            foreach (var worker in _workers)
            {
                var id = worker.InstanceId;
                // A duplicate ID is only logged, and the worker is still started. The set exists
                // just to report collisions.
                if (workerIds.Contains(id))
                {
                    Logger.Warn($"A worker with an ID of '{id}' has already been started.");
                }
                worker.StartProcessing(_cancellationToken.Token);
                workerIds.Add(id);
            }
        }

        /// <summary>
        /// Stops all pending server operations. It will block while waiting for the server to exit execution.
        /// </summary>
        public void Shutdown()
        {
            // Cancel first so workers see the signal before we begin waiting on their completion
            // tasks.
            _cancellationToken.Cancel();
            Logger.Debug("Signaled all processing servers to cancel execution. Waiting 2 seconds for all servers to exit.");
            var values = _workers.Select(x => x.WaitForCompletion()).ToArray();
            // Waits at most 2000 ms in total. False means at least one worker has not finished,
            // but Shutdown still returns rather than blocking further.
            var success = Task.WaitAll(values, 2000);
            Logger.Debug(() => success ? "All servers successfully shutdown." : "A timeout occurred while waiting for all servers to shutdown.");

            // After a timeout, lists each worker still reporting active so a hung worker can be
            // identified in the logs.
            foreach (var worker in _workers.Where(x => x.IsActive))
            {
                Logger.Debug(() => "Worker '" + worker.InstanceId + "' did not respond to cancel signal.");
            }
        }
    }
}
