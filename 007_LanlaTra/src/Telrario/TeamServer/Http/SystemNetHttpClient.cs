/*
 * Sends team-server requests over an HttpClient whose default headers carry the API key and an
 * Authorization value taken from configuration, and builds a new client on every configuration
 * change. SendAsync turns each request's verb, path, body stream and server/application details
 * into an HttpRequestMessage, sends it, and passes the still-open response to HandleResponseAsync.
 * Send blocks on the same path. Dispose detaches from configuration, cancels the shared default
 * token and disposes the current client.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using Telrario.TeamServer.Factories;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.Utilities;
using System.Net;
using System.Threading;
using System.Net.Http.Headers;

namespace Telrario.TeamServer.Http
{
    public partial class SystemNetHttpClient : IHttpClient, IDisposable
    {
        private const int CompressionLimit = 3000;

        private static readonly TeamServerResponse FailedResponse = new TeamServerResponse();

        private readonly IConfiguration _config;
        private readonly ITeamServerHttpClientFactory _httpClientFactory;

        private readonly string _agentLanguage;
        private readonly string _agentVersionHeader;

        /// <summary>
        /// Used by SendAsync calls made without a caller token; Dispose cancels it, which cancels
        /// any such calls still in flight.
        /// </summary>
        private readonly CancellationTokenSource _defaultCancellationTokenSource;
        /// <summary>
        /// Not readonly because InitializeHttpClientFromConfig swaps in a new instance on every
        /// configuration change; a send already under way keeps the instance it started with.
        /// </summary>
        private HttpClient _httpClient;

        private bool _isValid = true;

        /// <summary>
        /// Only constructs an HttpWebRequest for a localhost URI and discards it. WebRequest.Create
        /// opens no connection, so nothing is sent.
        /// </summary>
        [PreJit]
        public static void PreJit()
        {
            _ = (HttpWebRequest)WebRequest.Create(new Uri("http://localhost"));
        }

        public SystemNetHttpClient(IConfiguration config,
             IAgentLangUtil agentLangUtil,
            ITeamServerHttpClientFactory httpClientFactory)
        {
            _config = config;
            _httpClientFactory = httpClientFactory;

            _defaultCancellationTokenSource = new CancellationTokenSource();
            _agentLanguage = agentLangUtil.GetAgentLanguage();
            // Built once, so language L and version V give "L V", which goes out unencoded as
            // X-Telrario-Agent.
            _agentVersionHeader = $"{_agentLanguage} {VersionUtil.CurrentVersion}";

            // Runs before the handler is attached, so _httpClient is set before any configuration
            // change can replace it.
            InitializeHttpClientFromConfig();

            _config.ConfigChanged += OnConfigChanged;
        }

        public bool IsValid()
        {
            return _isValid;
        }

        private void InitializeHttpClientFromConfig()
        {
            var newClient = _httpClientFactory.CreateHttpClient();
            var apikey = _config.GetStringValue("api.api_key");

            // TryAddWithoutValidation skips value checks. On failure only an error is logged, and
            // the client is still used without that header.
            if (!newClient.DefaultRequestHeaders.TryAddWithoutValidation("API-Key", apikey))
            {
                Logging.LogError("Failed to add API-Key header to HttpClient.");
            }

            var username = _config.GetStringValue("api.user_name");
            var password = _config.GetStringValue("api.service_key");
            if (!newClient.DefaultRequestHeaders.TryAddWithoutValidation(
                "Authorization",
                HttpUtil.CreateAuthKey(username, password)))
            {
                Logging.LogError("Failed to add Authorization header to HttpClient.");
            }

            // Assigned only after both headers are added, so no send ever sees a half-configured
            // client.
            _httpClient = newClient;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            InitializeHttpClientFromConfig();
        }

        public TeamServerResponse Send(TeamServerBaseRequest request)
        {
            // Blocks the calling thread on the default-token path; Task.Result wraps any failure
            // in an AggregateException.
            return SendAsync(request).Result;
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request)
        {
            return await SendAsync(request, (_defaultCancellationTokenSource).Token);
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken)
        {
            var httpRequestMessage = new HttpRequestMessage(GetHttpMethod(request.HttpVerb), request.ServicePath);

            // Body and headers are built before anything is sent, so a PUT or POST without a body
            // throws here with no network call.
            AddRequestBody(request, httpRequestMessage);
            AddHttpHeaders(request, httpRequestMessage);

            // If the operation is cancelled due to timeout or cancellation, this throws a TaskCanceledException that must be caught upstream.
            using (HttpResponseMessage actualResponse = await _httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, connectionCancellationToken))
            {
                // Awaited inside the using block because with ResponseHeadersRead the body may
                // still be streaming; disposing the response first would cut it off.
                return await HandleResponseAsync(actualResponse);
            }

        }

        private static bool IsBodyRequired(TeamServerBaseRequest.HttpRequestMethod verb)
        {
            return verb == TeamServerBaseRequest.HttpRequestMethod.Put || verb == TeamServerBaseRequest.HttpRequestMethod.Post;
        }

        private static void AddRequestBody(TeamServerBaseRequest request, HttpRequestMessage httpRequest)
        {
            var bodyStream = request.GetRequestBody();

            // PUT and POST need a non-empty body, while other verbs attach one only if the request
            // supplies it. Reading Length needs a stream that supports it.
            if (IsBodyRequired(request.HttpVerb) && (bodyStream == null || bodyStream.Length == 0))
            {
                throw new ArgumentException("Request body null or empty. Request body required for requests to:" + request.ServicePath);
            }

            if (bodyStream == null)
            {
                return;
            }

            httpRequest.Content = new StreamContent(bodyStream);

            var httpContentHeaders = httpRequest.Content.Headers;

            if (httpContentHeaders == null)
            {
                return;
            }

            // Add validates the value, unlike the client's default headers; this is the only
            // header set on the content rather than on the message.
            httpContentHeaders.Add("Content-type", request.ContentType);
        }

        private void AddHttpHeaders(ITeamServerRequest request, HttpRequestMessage httpRequest)
        {
            var headers = httpRequest.Headers;
            // Server and application values are Base64-encoded so that any text makes a legal
            // header value, and the encoding header added last announces this. The agent version
            // and language go unencoded.
            headers.Add("X-Telrario-Agent", this._agentVersionHeader);

            if (request.Server != null)
            {
                httpRequest.Headers.Add("Server-Type", request.Server.ServerType.Base64Encode());
                httpRequest.Headers.Add("Server-Path", request.Server.ServerPath.Base64Encode());
                httpRequest.Headers.Add("Server-Name", request.Server.ServerName.Base64Encode());
            }

            var applicationInfo = request.Application;
            if (applicationInfo != null)
            {
                httpRequest.Headers.Add("Application-Name", applicationInfo.AppName.Base64Encode());
                httpRequest.Headers.Add("Application-Path", applicationInfo.VirtualPath.Base64Encode());
                httpRequest.Headers.Add("Application-Language", this._agentLanguage);

                if (!string.IsNullOrEmpty(applicationInfo.VersionTag))
                {
                    httpRequest.Headers.Add("Application-Version", applicationInfo.VersionTag.Base64Encode());
                }
            }

            // Only trace requests carry a Report-Hash header.
            if (request is TraceRequest)
            {
                httpRequest.Headers.Add("Report-Hash", request.GetDataHash().ToString());
            }

            headers.Add("X-Telrario-Header-Encoding", "Base64");
        }

        private static HttpMethod GetHttpMethod(TeamServerBaseRequest.HttpRequestMethod httpRequestMethod)
        {
            switch (httpRequestMethod)
            {
                case TeamServerBaseRequest.HttpRequestMethod.Get:
                    return HttpMethod.Get;
                case TeamServerBaseRequest.HttpRequestMethod.Put:
                    return HttpMethod.Put;
                case TeamServerBaseRequest.HttpRequestMethod.Delete:
                    return HttpMethod.Delete;
                case TeamServerBaseRequest.HttpRequestMethod.Head:
                    return HttpMethod.Head;
                case TeamServerBaseRequest.HttpRequestMethod.Post:
                    return HttpMethod.Post;
                case TeamServerBaseRequest.HttpRequestMethod.Options:
                    return HttpMethod.Options;
                case TeamServerBaseRequest.HttpRequestMethod.Trace:
                    return HttpMethod.Trace;
                default:
                    // An enum value with no case, such as a cast integer outside the defined
                    // members, throws instead of falling back to some method.
                    throw new ArgumentOutOfRangeException(nameof(httpRequestMethod), httpRequestMethod, null);
            }
        }

        public void Dispose()
        {
            // Unsubscribing first keeps a late configuration change from building a new client
            // after disposal. Cancelling the default token then ends sends that rely on it before
            // the client is disposed.
            _config.ConfigChanged -= OnConfigChanged;
            _defaultCancellationTokenSource.Cancel();
            _httpClient.Dispose();
        }
    }
}
