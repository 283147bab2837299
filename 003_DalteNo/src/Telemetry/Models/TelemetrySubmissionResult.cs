/*
 * Outcome of a telemetry submission; Success is zero, so a default value reads as success.
 */
namespace DalteNo.Telemetry.Models
{
	public enum TelemetrySubmissionResult
	{
		Success,
		TransientError,
		PermanentError,
	}
}
