namespace DalteNo.Telemetry.Clients
{
    /// <summary>
    /// One exception report in the body of <see cref="ITelemetryClient.SubmitExceptionReports"/>.
    /// Written from its callers, which use it only as the element type of that body and set no
    /// member of it, so it carries none.
    /// </summary>
    public class SubmitExceptionReportPayLoad
    {
    }
}
