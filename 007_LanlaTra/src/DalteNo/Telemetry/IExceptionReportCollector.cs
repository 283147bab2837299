using System.Threading;
using DalteNo.Serialization;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry
{
    /// <summary>
    /// An object that collects exception reports.
    /// </summary>
    public interface IExceptionReportCollector
    {
        /// <summary>
        /// Does work that attempts to send the report to the Telrario UI based on the
        /// cooldown configuration value and the HMAC generation.
        /// </summary>
        /// <param name="report">Report to be queued</param>
        void Queue(ExceptionReport report);

        /// <summary>
        /// Returns a boolean indicating if the queue is ready to send a request to the Telrario UI.
        /// </summary>
        /// <param name="report">Report to be taken from queue.</param>
        /// <param name="millisecondTimeout">Number of milliseconds to block before cancelling.</param>
        /// <param name="cancellationToken"></param>
        bool TryTake(out ExceptionReport report, int millisecondTimeout, CancellationToken cancellationToken = default);

        /// <summary>
        /// Clears the cache of HMAC signatures.
        /// </summary>
        void ClearDuplicateCache();

        /// <summary>
        /// Called to stop or disable queueing.
        /// </summary>
        void DisableQueuing();
    }
}
