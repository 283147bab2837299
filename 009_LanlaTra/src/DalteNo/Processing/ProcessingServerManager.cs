/*
 * Starts a fixed set of processing workers once, handing each the same cancellation token. On
 * shutdown it cancels that token, waits a bounded time for the workers to finish, and logs whether
 * they did.
 */
using DalteNo.Logs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace DalteNo.Processing
{
    public class ProcessingServerManager : IProcessingServerManager
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProcessingServerManager");
        private readonly IReadOnlyCollection<IProcessingServerWorker> workers;
        /// <summary>
        /// One source shared by every worker, so the single Cancel in Shutdown signals them all.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private bool started;

        public ProcessingServerManager(IEnumerable<IProcessingServerWorker> processingHosts)
        {
            // Enumerates the input once, so Count and later loops see the same workers.
            this.workers = processingHosts.ToList();
        }

        public void StartProcessing()
        {
            // A second call throws instead of starting the workers again.
            if (this.started)
                throw new Exception("The processing host manager has already started processing, and cannot be started again.");
            this.started = true;
            Logger.Debug(string.Format("Starting '{0}' processing servers.", (object)this.workers.Count));
            foreach (IProcessingServerWorker server in this.workers)
                server.StartProcessing(this.cancellation.Token);
        }

        public void Shutdown()
        {
            this.cancellation.Cancel();
            Logger.Debug("Completed requesting all processing servers to cancel execution. Waiting 10 seconds for all servers to exit.");
            // Waits at most 2000 milliseconds for every worker's completion task, and result is
            // false if any is still running then.
            bool result = Task.WaitAll(this.workers.Select<IProcessingServerWorker, Task>(hr => hr.WaitForCompletion()).ToArray<Task>(), 2000);
            Logger.Debug((NLog.LogMessageGenerator)(() =>
            {
                if (!result)
                    return "Timed out while waiting for all servers to shutdown.";
                return "All servers successfully shutdown.";
            }));
        }
    }
}
