/*
 * Runs two processing workers against one diagnostics server and stops them together. Start may be
 * called once; it hands every worker the same cancellation token, so the single Cancel in Shutdown
 * reaches all of them. Shutdown then waits up to two seconds in total and logs each worker still
 * active.
 */
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Wrappers;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaTra.Tray
{
    public class DiagnosticsListener : IDiagnosticsListener
    {
        private readonly IReadOnlyCollection<IProcessingServerWorker> _workers;
        private readonly CancellationTokenSource _cancellationToken = new CancellationTokenSource();
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DiagnosticsListener));
        private bool _started;
        private const int WorkerCount = 2;

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="server">Processing server instance</param>
        /// <param name="taskWrap">Wrapper around "Task" type functionality</param>
        public DiagnosticsListener(IDiagnosticsListenerProcessingServer server, ITaskWrap taskWrap)
        {
            _workers = CreateWorkers(server, taskWrap).ToList();
        }

        private static IEnumerable<IProcessingServerWorker> CreateWorkers(IDiagnosticsListenerProcessingServer server, ITaskWrap taskWrap)
        {
            for (var n = 0; n < WorkerCount; n++)
            {
                // For a server named S the ids come out as S[0] and S[1].
                var id = $"{server.Name}[{n}]";
                yield return new ProcessingServerWorker(id, server, taskWrap);
            }
        }

        /// <inheritdoc />
        public void Start()
        {
            // A second call throws before any worker is touched, including after Shutdown.
            if (_started) throw new Exception("The diagnostic listener has already started processing, and cannot be started again.");
            _started = true;

            Logger.Debug(() => $"Starting '{_workers.Count}' diagnostic listening servers.");

            var ids = new HashSet<string>();

            foreach (var worker in _workers)
            {
                var id = worker.InstanceId;
                // A duplicate id only logs a warning; the worker is still started.
                if (ids.Contains(id))
                {
                    Logger.Warn("A worker with an ID of '" + id + "' has already been started.");
                }
                var cancellationToken = _cancellationToken.Token;
                worker.StartProcessing(cancellationToken);
                ids.Add(id);
            }
        }

        /// <inheritdoc />
        public void Shutdown()
        {
            _cancellationToken.Cancel();

            Logger.Debug("Signaled all processing servers to cancel execution. Waiting 2 seconds for all servers to exit.");
            var shutdown = _workers.Select(x => x.WaitForCompletion()).ToArray();
            // Task.WaitAll returns false once the 2000 ms limit passes, and shutdown carries on to
            // report the workers that have not finished.
            var success = Task.WaitAll(shutdown, millisecondsTimeout: 2000);
            
            Logger.Debug(() => success ? "All servers successfully shutdown." : "A timeout occurred while waiting for all servers to shutdown.");

            // IsActive is read after the wait, so this lists workers that outlasted it.
            foreach (var worker in _workers.Where(x => x.IsActive))
            {
                Logger.Debug(() => $"Worker '{worker.InstanceId}' did not response to cancel signal.");
            }
        }
    }
}
