using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RestEase;

namespace DalteNo.Telemetry.Clients
{
    /// <summary>
    /// RestEase client for accessing the Telrario Telemetry service
    /// </summary>
    public interface ITelemetryClient
    {
        /// <summary>
        /// The json serializer implementation will set the User-Agent and Content-Type headers when
        /// the client is first created.
        ///
        /// Some environments' HttpClientFactories will be implemented that will override
        /// default headers (the user agent) for outbound requests.
        ///
        /// To ensure the correct User-Agent is always provided, tell RestEase to send this header when it
        /// makes requests.
        /// </summary>
        [Header("User-Agent")]
        string UserAgent { get; set; }

        /// <summary>
        /// API for submitting measurements
        /// </summary>
        [Post("api/v1/telemetry/metrics/{path}")]
        [AllowAnyStatusCode]
        Task<HttpResponseMessage> SubmitMeasurement(
            [Path(UrlEncode = false)]
            string path,
            [Body] IReadOnlyCollection<SubmitMeasurementPayLoad> measurements,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// API for exception reports
        /// </summary>
        [Post("api/v1/telemetry/exceptions/{path}")]
        [AllowAnyStatusCode]
        Task<HttpResponseMessage> SubmitExceptionReports(
            [Path(UrlEncode = false)]
            string path,
            [Body] IReadOnlyCollection<SubmitExceptionReportPayLoad> reports,
            CancellationToken cancellationToken = default);
    }
}
