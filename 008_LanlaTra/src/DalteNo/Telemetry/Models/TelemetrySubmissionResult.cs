/*
 * Submission outcome that keeps transient and permanent errors apart, with Success as the default.
 */
namespace DalteNo.Telemetry.Models
{
    public enum TelemetrySubmissionResult
    {
        Success,
        TransientError,
        PermanentError
    }
}
