/*
 * Acts as an HttpClient pipeline stage that writes requests and responses to the request log
 * adapter, pairing them with a per-request GUID and adding the elapsed time. With
 * expected-response logging on, every request is logged before sending and every response after.
 * With only unexpected logging on, the request is written after a non-success response, with its
 * body redacted unless a config flag allows it. That flag is re-read when the configuration raises
 * ConfigChanged. Authorization and API-Key request headers are masked, and only JSON bodies are
 * written in full.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using Telrario.TeamServer4.Logs;

namespace Telrario.TeamServer4.RestEase
{
	public class RequestLoggingHandler : DelegatingHandler
	{
		private const string JsonMediaType = "application/json";
		private const string RedactedBodyPlaceholder = "<redacted>";
		private const string BinaryBodyPlaceholder = "<binary>";

		private readonly ITeamServerRequestLog _logAdapter;
		private readonly IConfiguration _config;
		/// <summary>
		/// Mutable because ConfigChanged can flip it after construction.
		/// </summary>
		private bool _shouldRequestBodiesBeLogged;

		public RequestLoggingHandler(HttpMessageHandler innerHandler, ITeamServerRequestLog logAdapter, IConfiguration config) : base(innerHandler)
		{
			InnerHandler = innerHandler;
			_logAdapter = logAdapter;
			_config = config;
			_config.ConfigChanged += ConfigChanged;
			_shouldRequestBodiesBeLogged = config.GetBoolValue("agent.dotnet.debug.log_failed_teamserver_request_bodies");
		}

		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			// Shared by the request and response entries so they can be matched in the log.
			var requestCorrelationId = Guid.NewGuid();

			if (_logAdapter.ShouldLogExpectedResponses)
			{
				// Written before the send, with the full body.
				_logAdapter.LogExpectedResponse(await BuildRequestLogTextAsync(request, suppressBody: false, requestCorrelationId));
			}

			var requestTimer = Stopwatch.StartNew();
			// The timer covers only the inner send, not the log building.
			var response = await base.SendAsync(request, cancellationToken);
			requestTimer.Stop();


			// && binds tighter than ||, so this means: expected logging is on, or unexpected
			// logging is on and the status is not a success.
			if (_logAdapter.ShouldLogExpectedResponses ||
			    _logAdapter.ShouldLogUnexpectedResponses && !response.IsSuccessStatusCode)
			{
				// Response bodies are never suppressed, unlike request bodies.
				var responseLogText = await BuildResponseLogTextAsync(response, suppressBody: false, requestCorrelationId, requestTimer.Elapsed);
				if (response.IsSuccessStatusCode)
				{
					_logAdapter.LogExpectedResponse(responseLogText);
				}
				else
				{
					// With expected logging on, the request was already written before the send,
					// so it is written here only otherwise.
					if (!_logAdapter.ShouldLogExpectedResponses)
					{
						// The body is redacted unless the config flag is true.
						_logAdapter.LogUnexpectedResponse(await BuildRequestLogTextAsync(request, !_shouldRequestBodiesBeLogged, requestCorrelationId));
					}

					// Failed responses go to the unexpected log even when expected logging is on.
					_logAdapter.LogUnexpectedResponse(responseLogText);
				}
			}

			return response;
		}

		private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			// Ignores changes to any other key.
			if (e.ChangedValueKeys.Contains("agent.dotnet.debug.log_failed_teamserver_request_bodies"))
			{
				_shouldRequestBodiesBeLogged = _config.GetBoolValue("agent.dotnet.debug.log_failed_teamserver_request_bodies");
			}
		}

		private static async Task<string> BuildRequestLogTextAsync(HttpRequestMessage requestMessage, bool suppressBody, Guid correlationId)
		{
			var builder = new StringBuilder();

			builder.Append("Request ").Append(correlationId).Append(":").AppendLine();

			builder.Append(requestMessage.Method).Append(" ").Append(requestMessage.RequestUri).Append(" HTTP/").Append(requestMessage.Version).AppendLine();

			// Content headers follow the request headers; with no content, an empty sequence is
			// used.
			foreach (var header in requestMessage.Headers.Concat(requestMessage.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()))
			{
				if (!IsSensitiveHeader(header.Key))
				{
					builder.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value)).AppendLine();
				}
				else
				{
					builder.Append(header.Key).Append(": <redacted>").AppendLine();
				}
			}

			if (requestMessage.Content != null)
			{
				// MediaType excludes parameters, so "application/json; charset=utf-8" still
				// matches, but "application/problem+json" gets the binary placeholder.
				var isJsonMessage = requestMessage.Content.Headers?.ContentType?.MediaType == JsonMediaType;

				// A blank line separates headers from body, as in HTTP.
				builder.AppendLine();

				if (suppressBody)
				{
					builder.AppendLine(RedactedBodyPlaceholder);
				}
				else if (isJsonMessage)
				{
					string json = await requestMessage.Content.ReadAsStringAsync();

					builder.AppendLine(json);
				}
				else
				{
					builder.AppendLine(BinaryBodyPlaceholder);
				}
			}

			return builder.ToString();
		}				   
		
		private static async Task<string> BuildResponseLogTextAsync(HttpResponseMessage responseMessage, bool suppressBody, Guid correlationId, TimeSpan requestDuration)
		{
			var builder = new StringBuilder();
			// For example, "Response <guid> (123.4ms):".
			builder.Append("Response ").Append(correlationId).Append(" (").Append(requestDuration.TotalMilliseconds).Append("ms):").AppendLine();

			builder
				.Append("HTTP/")
				.Append(responseMessage.Version)
				.Append(" ")
				.Append(responseMessage.StatusCode)
				.Append(" ")
				.Append(responseMessage.ReasonPhrase)
				.AppendLine();

			foreach (var header in responseMessage.Headers)
			{
				builder.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value)).AppendLine();
			}

			if (responseMessage.Content != null)
			{
				var isJsonMessage = responseMessage.Content.Headers.ContentType?.MediaType == JsonMediaType;

				builder.AppendLine();

				if (suppressBody)
				{
					builder.AppendLine(RedactedBodyPlaceholder);
				}
				else if (isJsonMessage)
				{
					string json = await responseMessage.Content.ReadAsStringAsync();

					builder.AppendLine(json);
				}
				else
				{
					builder.AppendLine(BinaryBodyPlaceholder);
				}
			}

			return builder.ToString();
		}

		private static bool IsSensitiveHeader(string header)
		{
			// Case-insensitive, matching how HTTP treats header names.
			return header.Equals(value: "Authorization", comparisonType: StringComparison.OrdinalIgnoreCase) ||
			       header.Equals(value: "API-Key", comparisonType: StringComparison.OrdinalIgnoreCase);
		}
	}
}
