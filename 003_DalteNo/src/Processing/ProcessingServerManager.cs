/*
 * Owns a fixed set of processing workers and one CancellationTokenSource whose token all of them
 * share. StartProcessing may run once, and it starts every worker with that token. Shutdown
 * cancels the token and then waits a bounded time for the workers to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Processing
{
    public class ProcessingServerManager : IProcessingServerManager
    {
        private readonly IReadOnlyCollection<IProcessingServerWorker> _processingHosts;
        private bool _started;
        private readonly CancellationTokenSource _cancellationToken = new CancellationTokenSource();
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProcessingServerManager");

        public ProcessingServerManager(IEnumerable<IProcessingServerWorker> processingHosts)
        {
            // The sequence is materialized once, so the count that is logged and the workers that
            // are started and awaited are the same set.
            _processingHosts = processingHosts.ToList();
        }

        public void StartProcessing()
        {
            if (_started)
            {
                throw new Exception("The processing host manager has already started processing, and cannot be started again.");
            }

            _started = true;
            Logger.Debug($"Starting '{_processingHosts.Count}' processing servers.");
            foreach (var processingHost in _processingHosts)
            {
                processingHost.StartProcessing(_cancellationToken.Token);
            }
        }

        public void Shutdown()
        {
            _cancellationToken.Cancel();
            Logger.Debug("Completed requesting all processing servers to cancel execution. Waiting 10 seconds for all servers to exit.");

            var tasks = _processingHosts.Select(x => x.WaitForCompletion()).ToArray();
            // Waits at most 2000 ms, and WaitAll returns false on timeout. Because
            // WaitForCompletion logs and swallows worker exceptions, the result here reflects only
            // whether all workers finished in time.
            var success = Task.WaitAll(tasks, 2000);

            Logger.Debug(new LogMessageGenerator(() => success
                ? "All servers successfully shutdown."
                : "Timed out while waiting for all servers to shutdown."));
        }


    }
}
