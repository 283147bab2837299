/*
 * RestEase client that POSTs batches of telemetry measurements and exception reports as request
 * bodies, with UserAgent sent as the User-Agent header.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Models;
using RestEase;

namespace DalteNo.Telemetry.Clients
{
    public interface ITelemetryClient
    {
        [Header("User-Agent")]
        string UserAgent { get; set; }

        /// <summary>
        /// AllowAnyStatusCode makes RestEase return error responses instead of throwing, so callers
        /// read the status themselves. UrlEncode = false keeps slashes in path as separate URL
        /// segments.
        /// </summary>
        [Post("api/v1/telemetry/metrics/{path}")]
        [AllowAnyStatusCode]
        Task<HttpResponseMessage> SubmitMeasurement(
            [Path(UrlEncode = false)] string path,
            [Body] IReadOnlyCollection<SubmitMeasurementPayLoad> measurements,
            CancellationToken cancellationToken = default);

        [Post("api/v1/telemetry/exceptions/{path}")]
        [AllowAnyStatusCode]
        Task<HttpResponseMessage> SubmitExceptionReports(
            [Path(UrlEncode = false)] string path,
            [Body] IReadOnlyCollection<SubmitExceptionReportPayLoad> reports,
            CancellationToken cancellationToken = default);
    }
}
