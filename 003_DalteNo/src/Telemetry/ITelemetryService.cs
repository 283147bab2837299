/*
 * Sends either one measurement or a collection of exception reports paired with occurrences. Each
 * outcome is reported as Success, TransientError or PermanentError.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry
{
	public interface ITelemetryService
	{
		Task<TelemetrySubmissionResult> SubmitMeasurement(
			TelemetryMeasurement measurement,
			CancellationToken cancellationToken = default);

		Task<TelemetrySubmissionResult> SubmitExceptionReports(
			IReadOnlyCollection<ExceptionReportWithOccurrences> exceptionReports,
			CancellationToken cancellationToken = default);
	}
}
