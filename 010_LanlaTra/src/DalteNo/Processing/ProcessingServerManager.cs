/*
 * Turns the injected processing servers into workers, starts them all with one shared cancellation
 * token, and on shutdown cancels that token and waits a short time for them to finish. While
 * building workers, servers marked with IExcludeFromProcessingServerManager are skipped, and so
 * are servers whose name, minus a leading "Job:", matches the configured deny list. A multiplexing
 * server yields one worker per instance, while any other server yields exactly one.
 * StartProcessing may run only once per manager, and Shutdown relies on the same worker list that
 * StartProcessing started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Utilities;
using DalteNo.Logs;
using DalteNo.Wrappers;
using DalteNo.DiagnosticTimings;

namespace DalteNo.Processing
{
    public class ProcessingServerManager : IProcessingServerManager
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ProcessingServerManager");

        /// <summary>
        /// One source is shared by every started worker, so a single Cancel in Shutdown reaches all
        /// of them.
        /// </summary>
        private readonly CancellationTokenSource _cancellationToken = new CancellationTokenSource();
        private readonly IReadOnlyCollection<IProcessingServerWorker> _workers;
        private bool _started;

        public ProcessingServerManager(
            IEnumerable<IProcessingServer> servers,
            ITaskWrap taskWrap,
            IRandomWrap randomWrap,
            IConfiguration configuration)
        {
            // ToList runs the lazy iterator once, so the same worker objects are started and later
            // awaited; enumerating the iterator again would build new workers.
            _workers = CreateWorkers(servers, taskWrap, randomWrap, configuration).ToList();
        }

        /// <summary>
        /// Starts all servers that were resolved from the dependency injection container.
        /// </summary>
        /// <remarks>
        /// Because this class is resolved from the dependency injection container,
        /// it has no knowledge of how many servers are being started at runtime.
        /// </remarks>
        public void StartProcessing()
        {
            // The body throws, so this acts as a one-time guard, and _started is set before any
            // worker is started.
            while (_started)
            {
                throw new Exception("The processing host manager has already started processing, and cannot be started again.");
            }
            _started = true;

            Logger.Debug(() => $"Starting '{_workers.Count}' processing servers.");

            var names = new HashSet<string>();
            foreach (var worker in _workers)
            {
                var name = worker.InstanceId;
                // A duplicate InstanceId only logs a warning and the worker is still started; for
                // example, two servers both named "Sync" start two workers.
                if (names.Contains(name))
                {
                    Logger.Warn($"A worker with an ID of '{name}' has already been started.");
                }
                worker.StartProcessing(_cancellationToken.Token);
                names.Add(name);
            }
        }

        /// <summary>
        /// Signals the cancellation token and waits for all servers to exit gracefully.
        /// </summary>
        /// <remarks>
        /// Not waiting for all servers to shutdown is okay.
        /// Normally it is not a problem if a server takes
        /// longer than 2 seconds to close.
        /// </remarks>
        public void Shutdown()
        {
            _cancellationToken.Cancel();
            Logger.Debug(
                "Signaled all processing servers to cancel execution. " +
                    "Waiting 2 seconds for all servers to exit.");

            // The 2000 ms timeout makes WaitAll return false instead of blocking, and the workers
            // that are still running are not stopped.
            var success = Task.WaitAll(_workers.Select(x => x.WaitForCompletion()).ToArray(), 2000);

            Logger.Debug(() => !success ?
                "A timeout occurred while waiting for all servers to shutdown." :
                    "All servers successfully shutdown.");

            // Workers still reporting IsActive after the wait are the ones that ignored or
            // outlasted the cancel signal, and each is logged by its InstanceId.
            foreach (var worker in _workers.Where(x => x.IsActive))
            {
                Logger.Debug(() => $"Worker '{worker.InstanceId}' did not respond to cancel signal in time.");
            }
        }

        private static IEnumerable<IProcessingServerWorker> CreateWorkers(
            IEnumerable<IProcessingServer> processingServers,
            ITaskWrap taskWrap,
            IRandomWrap randomWrap,
            IConfiguration configuration)
        {
            // The deny list is read once, when the manager is constructed, and applies to every
            // server in this pass.
            var deniedJobNames = configuration.GetStringArrayValue(
                "agent.dotnet.debug.background_job_denylist");

            var backgroundJobDeniedFilteringList = new FilteringList(deniedJobNames);

            foreach (var server in processingServers)
            {
                if (server is IExcludeFromProcessingServerManager)
                {
                    continue;
                }

                if (IsStartDenied(backgroundJobDeniedFilteringList, server))
                {
                    Logger.Debug($"'{server.Name}' matched background job deny list and will not be started.");
                    continue;
                }

                // A non-multiplexing server gets exactly one worker, whose ID is its name or an
                // empty string when the name is null.
                if (!(server is IMultiplexingProcessingServer multiplexingServer))
                {
                    yield return new WrappedProcessingServerWorker(new ProcessingServerWorker(
                            server.Name ?? "",
                            server,
                            taskWrap,
                            randomWrap));
                }
                else
                {
                    // Each instance shares the same server object but gets an indexed ID; with
                    // Instances 3 and name "Sync", IDs are "Sync[0]", "Sync[1]" and "Sync[2]". An
                    // Instances value of zero or less yields no workers.
                    for (var i = 0; i < multiplexingServer.Instances; i++)
                    {
                        yield return new WrappedProcessingServerWorker(new ProcessingServerWorker(
                            $"{server.Name}[{i}]",
                            server,
                            taskWrap,
                            randomWrap));
                    }
                }
            }
        }

        /// <summary>
        /// Only the text after a leading "Job:" is matched, so "Job:Cleanup" is checked as
        /// "Cleanup", and "Cleanup" is checked unchanged.
        /// </summary>
        private static bool IsStartDenied(IFilteringList backgroundJobDeniedFilteringList, IProcessingServer server)
        {
            const string namePrefix = "Job:";

            var processingServerName = server.Name.StartsWith(namePrefix) ?
                server.Name.Substring(namePrefix.Length) :
                server.Name;

            return backgroundJobDeniedFilteringList.ContainsMatch(processingServerName, false);
        }
    }
}
