using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry
{
    /// <summary>
    /// Generic telemetry service utilized for collecting component usage measures in order to guage product
    /// popularity among various populations
    /// </summary>
    public interface ITelemetryService
    {
        /// <summary>
        /// Send a single measurement
        /// </summary>
        Task<TelemetrySubmissionResult> SubmitMeasurement(TelemetryMeasurement measurement,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends a single report aggregating occurrences of an exception.
        /// </summary>
        Task<TelemetrySubmissionResult> SubmitExceptionReports(
            IReadOnlyCollection<ExceptionReportWithOccurrences> exceptionReports,
            CancellationToken cancellationToken = default);
    }
}
