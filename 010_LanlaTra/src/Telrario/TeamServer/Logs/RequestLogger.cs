/*
 * Formats the log text for one HTTP exchange with the team server and hands it to an
 * ITeamServerRequestLog adapter. LogRequestInfo writes the request up front only when expected
 * responses are being logged, and it records that it did. The public LogResponse decides whether
 * the call succeeded and writes the request on failure if it was not already written. It then
 * calls the private LogResponse, which writes the response with its elapsed time, measured from
 * construction.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using DalteNo.Utilities;
using Telrario.TeamServer.Requests;

namespace Telrario.TeamServer.Logs
{
	// ReSharper disable once IdentifierTypo
	// ReSharper disable once InconsistentNaming
	public class RequestLogger
	{
		private readonly ITeamServerRequestLog _logAdapter;

		private readonly HttpClient _httpClient;

		/// <summary>
		/// This flag applies only to the failure path in LogResponse; when it is false, a request
		/// body is replaced with &lt;redacted&gt;.
		/// </summary>
		private readonly bool _shouldRequestBodiesBeLogged;

		private readonly DateTime _startTime;

		/// <summary>
		/// LogRequestInfo sets this so that a failed call does not log the same request a second
		/// time.
		/// </summary>
		private bool _wasRequestLogged;

		public RequestLogger(ITeamServerRequestLog logAdapter, HttpClient httpClient, bool requestShouldRequestBodiesBeLogged)
		{
			_logAdapter = logAdapter;
			_httpClient = httpClient;
			_shouldRequestBodiesBeLogged = requestShouldRequestBodiesBeLogged;
			_startTime = DateTime.Now;
		}

		public void LogRequestInfo(HttpRequestMessage httpRequest, byte[] requestBody)
		{
			if (_logAdapter.ShouldLogExpectedResponses)
			{
				var requestToLog = new StringBuilder();
				RequestWriterHelper.AppendRequestInfo(requestToLog, httpRequest, _httpClient);
				if (requestBody != null)
				{
					// This body is written in full; the redaction flag is not consulted here.
					requestToLog.AppendLine().AppendLine(Encoding.UTF8.GetString(requestBody));
				}

				_logAdapter.LogExpectedResponse(requestToLog.ToString());
				_wasRequestLogged = true;
			}
		}

		public void LogResponse(TeamServerBaseRequest request, HttpRequestMessage httpRequest, byte[] requestBody,
			HttpResponseMessage httpResponse, TeamServerResponse result)
		{
			int elapsedTime;
			bool wasCallSuccessful;

			elapsedTime = (int)(DateTime.Now - _startTime).TotalMilliseconds;
			// Only Success and Failure are judged by their HTTP status, and every other status
			// counts as unsuccessful.
			switch (result.Status)
			{
				case ResponseStatus.Success:
				case ResponseStatus.Failure:
					wasCallSuccessful = IsRequestConsideredSuccessful(httpRequest, httpResponse);
					break;

				default:
					/*
					 * This is special and NOT successful, Sensors are disabled for the remainder of the runtime of the application.
					 */
					wasCallSuccessful = false;
					break;
			}

			if (!wasCallSuccessful)
			{
				if (_logAdapter.ShouldLogUnexpectedResponses && !_wasRequestLogged)
				{
					var requestToLog = RequestWriterHelper.AppendRequestInfo(new StringBuilder(), httpRequest, _httpClient);
					if (requestBody != null)
					{
						requestToLog.AppendLine();
						if (_shouldRequestBodiesBeLogged)
						{
							requestToLog.AppendLine(Encoding.UTF8.GetString(requestBody));
						}
						else
						{
							requestToLog.AppendLine("<redacted>");
						}
					}
					_logAdapter.LogUnexpectedResponse(requestToLog.ToString());
				}
			}
			/*
			 * After handling the request it is now safe for us to extract out the 
			 * values we are interested in from the resulting content
			 */
			LogResponse(httpRequest, httpResponse, wasCallSuccessful, elapsedTime, DalteNo.Utilities.HttpUtil.HasBase64EncodingHeader(httpRequest.Headers));
		}

		private void LogResponse(HttpRequestMessage httpRequest, HttpResponseMessage responseMessage, bool wasCallSuccessful, int elapsedTime, bool base64Encoded)
		{
			var requestPath = httpRequest.RequestUri.ToString();

			// Contains is applied to the whole URI, so these fragments match whatever host and
			// query surround them.
			bool shouldSkipResponseBodyLogging =
				requestPath.Contains("/Telrario/api/ng/servers/") ||
				requestPath.Contains("/Telrario/api/ng/activity/server");

			/*
			 * Noisy, can skip
			 */
			var isNoisyRequest = requestPath.Contains("/Telrario/s/api/engine/download/dotnet");


			// Example: a failed call to the download path is still logged by the second clause,
			// even though the first clause excludes it.
			if (
				(_logAdapter.ShouldLogExpectedResponses && !isNoisyRequest) ||
				(_logAdapter.ShouldLogUnexpectedResponses && !wasCallSuccessful)
				)
			{
				var response = new StringBuilder();

				RequestWriterHelper.AppendResponseInfo(response.AppendLine().AppendLine(string.Format("Response ({0} ms): ", elapsedTime)).AppendLine(), responseMessage, base64Encoded, shouldSkipResponseBodyLogging)
					.AppendLine().AppendLine().Append("-----------------------------------------------------------------------------------------");

				if (wasCallSuccessful)
				{
					// The header line is inserted at position 0 after the body is built, so it
					// leads the message.
					response.Insert(0, "Telrario connection." + Environment.NewLine);
					_logAdapter.LogExpectedResponse(response.ToString());
				}
				else
				{
					response.Insert(0, "Error response when connecting to Telrario for path:" + httpRequest.RequestUri.PathAndQuery + Environment.NewLine);
					_logAdapter.LogUnexpectedResponse(response.ToString());
				}
			}
		}

		/// <summary>
		/// Example: a 409 on /Telrario/api/ng/applications/create counts as success, but the same
		/// path with a query string does not, because the full PathAndQuery is compared exactly.
		/// </summary>
		public static bool IsRequestConsideredSuccessful(HttpRequestMessage request, HttpResponseMessage response)
		{
			if (response.IsSuccessStatusCode)
			{
				return true;
			}

			/*
			 * Create a bucket of cases where HTTP status response codes are not considered successful and handle them specifically
			 */
			var path = request.RequestUri?.PathAndQuery ?? null;
			if (response.StatusCode == HttpStatusCode.Conflict && path == "/Telrario/api/ng/applications/create")
			{
				return true;
			}
			// A 304 counts as success unless the path is empty, is exactly the server activity
			// path, or starts with /Telrario/s/api/dotnet/newer/.
			if (response.StatusCode == HttpStatusCode.NotModified
				&& !string.IsNullOrEmpty(path)
				&& path != "/Telrario/api/ng/activity/server" 
				&& !path.StartsWith("/Telrario/s/api/dotnet/newer/")
				)
			{
				return true;
			}
			return false;
		}
	}
}
