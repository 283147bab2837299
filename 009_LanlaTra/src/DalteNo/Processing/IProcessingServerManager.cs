using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Processing
{
    /// <summary>
    /// Abstract that handles processing server lifecycle, as well as the lifecycle of worker instances which are responsible for
    /// actually running the ProcessingServers.
    /// </summary>
    public interface IProcessingServerManager
    {
        /// <summary>
        /// Starts a worker for each processing server.
        /// </summary>
        void StartProcessing();

        /// <summary>
        /// Counterpart to StartProcessing; stops the workers it created.
        /// </summary>
        void Shutdown();
    }

    /// <summary>
    /// Abstract that defines an interface for background task workers.
    ///
    /// Worker instances can run a ProcessingServer, and are created by ProcessingServerManager instances to wrap each ProcessingServer.
    /// </summary>
    public interface IProcessingServerWorker
    {
        bool IsProcessing { get; }
        /// <summary>
        /// Count of consecutive failed runs.
        /// </summary>
        int ErrorStreak { get; }

        /// <summary>
        /// The token passed here is what stops the worker; WaitForCompletion then awaits its exit.
        /// </summary>
        void StartProcessing(CancellationToken cancellationToken);

        Task WaitForCompletion();
    }
}
