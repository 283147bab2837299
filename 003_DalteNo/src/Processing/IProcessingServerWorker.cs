using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Processing
{
    #region Documentation

    /// <summary>
    /// The ProcessingEngine holds the business logic behind queue data
    /// production and consumption.It is responsible for creating task entries
    /// and writing them to the queue.  It is also responsible for reading from
    /// the queue, building a transaction based on the queue data, and pushing
    /// the results to the database.It should give us the tools to expand
    /// sensor capability beyond raw data(complex events, advanced heuristics).
    /// </summary>
    #endregion Documentation
    public interface IProcessingServerWorker
    {
        /// <summary>
        /// Gets a value indicating whether this server worker is actually processing a message. If it's busy,
        /// it it cannot accept a message as it is processing one.
        /// </summary>
        bool IsProcessing { get; }

        /// <summary>
        /// The number of times in a row that this worker did not successfully process usable data from the CPQ (if any).
        /// </summary>
        int ErrorStreak { get; }

        /// <exception cref="TelrarioException">This worker has already started processing.</exception>
        void StartProcessing(CancellationToken cancellationToken);

        /// <summary>
        /// Use the result of this function to wait for the worker to shutdown or when you need the worker
        /// to perform some other action after it has shutdown.
        /// </summary>
        /// <returns>
        /// A task that can be waited on.
        /// </returns>
        Task WaitForCompletion();
    }
}
