/*
 * Declares a RestEase HTTP client that posts batches of metrics or exception reports as request
 * bodies to telemetry endpoints. Each call returns the raw response, so callers read the status
 * code themselves.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using RestEase;

namespace DalteNo.Telemetry.Clients
{
	public interface ITelemetryClient
	{
		/// <summary>
		/// The value set here is sent as the User-Agent header on requests.
		/// </summary>
		[Header("User-Agent")]
		string UserAgent { get; set; }

		/// <summary>
		/// AllowAnyStatusCode stops RestEase from throwing on non-success responses. The path is
		/// inserted without URL encoding, so it may contain slashes.
		/// </summary>
		[Post("api/v1/telemetry/metrics/{path}")]
		[AllowAnyStatusCode]
		Task<HttpResponseMessage> SubmitMeasurement(
			[Path(UrlEncode = false)] string path,
			[Body] IReadOnlyList<SubmitMeasurementPayLoad> measurements,
			CancellationToken cancellationToken = default);

		[Post("api/v1/telemetry/exceptions/{path}")]
		[AllowAnyStatusCode]
		Task<HttpResponseMessage> SubmitExceptionReports(
			[Path(UrlEncode = false)] string path,
			[Body] IReadOnlyList<SubmitExceptionReportPayLoad> reports,
			CancellationToken cancellationToken = default);
	}
}
