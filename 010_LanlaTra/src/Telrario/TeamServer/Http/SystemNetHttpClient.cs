/*
 * Sends team server requests through System.Net.Http.HttpClient. The constructor creates a client
 * from the factory carrying API-Key and Authorization default headers and rebuilds it on each
 * ConfigChanged event until Dispose. A send builds an HttpRequestMessage, sends it, and hands the
 * response to the request's own ProcessHttpResponse. Send and the one-argument SendAsync use a
 * shared token that Dispose cancels before disposing the client.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using Telrario.TeamServer.Factories;
using Telrario.TeamServer.Requests;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Telrario.TeamServer.Utilities;
using HttpUtil = Telrario.TeamServer.Utilities.HttpUtil;

namespace Telrario.TeamServer.Http
{
    /// <summary>
    /// IHttpClient implementation using System.Net.Http.HttpClient, for .NET Core API requests.
    /// </summary>
    public partial class SystemNetHttpClient : IHttpClient, IDisposable
    {
        private const int CompressionLimit = 3000;
        private static readonly TeamServerResponse FailedResponse = new TeamServerResponse();
        private readonly IConfiguration _config;
        private readonly ITeamServerHttpClientFactory _httpClientFactory;
        private readonly string _agentLanguage;
        private readonly string _agentVersionHeader;

        private readonly CancellationTokenSource
            _defaultCancellationTokenSource; // used to provide a cancellation token w/o specifying one.

        /// <summary>
        /// Replaced rather than edited when config changes, so headers reflect the config at the
        /// last rebuild.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Set false only by Dispose.
        /// </summary>
        private bool _isValid = true;

        public SystemNetHttpClient(IConfiguration config, IAgentLangUtil agentLangUtil,
            ITeamServerHttpClientFactory httpClientFactory)
        {
            _config = config;
            _httpClientFactory = httpClientFactory;
            _agentLanguage = agentLangUtil.GetAgentLanguage();
            // Language and version joined by one space, sent unencoded as X-Telrario-Agent.
            _agentVersionHeader = $"{_agentLanguage} {VersionUtil.CurrentVersion}";
            _defaultCancellationTokenSource = new CancellationTokenSource();
            // Builds _httpClient before any send can use it; later config changes rebuild it
            // through OnConfigChanged.
            InitializeHttpClientFromConfig();
            _config.ConfigChanged += OnConfigChanged;
        }

        [PreJit]
        public static void PreJit()
        {
            // Only creates and discards a WebRequest for a local URI; nothing is sent because no
            // response is requested.
            _ = (HttpWebRequest)WebRequest.Create(new Uri("http://localhost"));
        }

        public bool IsValid()
        {
            return _isValid;
        }

        private void InitializeHttpClientFromConfig()
        {
            var client = _httpClientFactory.CreateHttpClient();

            // Default headers sit on the client, so every request through it carries them; a
            // failed add is only logged and the client is still used without that header.
            var apiKey = _config.GetStringValue("api.api_key");
            if (!client.DefaultRequestHeaders.TryAddWithoutValidation("API-Key", apiKey))
            {
                Logging.LogError("Failed to add API-Key header to HttpClient.");
            }

            var authorization = _config.GetStringValue("api.user_name");
            var serviceKey = _config.GetStringValue("api.service_key");
            if (!client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization",
                HttpUtil.CreateAuthKey(authorization, serviceKey)))
            {
                Logging.LogError("Failed to add Authorization header to HttpClient.");
            }

            _httpClient = client;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Rebuilds the whole client, picking up new API key, user name and service key values.
            InitializeHttpClientFromConfig();
        }

        public TeamServerResponse Send(TeamServerBaseRequest request)
        {
            // Blocks the caller until the send completes; failures surface wrapped in
            // AggregateException, as Task.Result does.
            return SendAsync(request).Result;
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request)
        {
            // Uses the shared token, so these sends are cancelled once Dispose runs.
            return await SendAsync(request, _defaultCancellationTokenSource.Token);
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request,
            CancellationToken connectionCancellationToken)
        {
            // Disposing the message also disposes its content, after ProcessHttpResponse has
            // finished.
            using var httpRequest = BuildHttpRequestMessage(request);
            // ResponseHeadersRead returns once headers arrive, and the body is then read by
            // the request's ProcessHttpResponse.
            var result = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead,
                connectionCancellationToken);
            return await request.ProcessHttpResponse(TelrarioHttpResponseMessage.Create(result));
        }

        #region Static

        /// <summary>
        /// PUT and POST are the only verbs that must carry a body.
        /// </summary>
        private static bool IsBodyRequired(TeamServerBaseRequest.HttpRequestMethod verb)
        {
            return verb == TeamServerBaseRequest.HttpRequestMethod.Put ||
                   verb == TeamServerBaseRequest.HttpRequestMethod.Post;
        }

        private static void AddRequestBody(TeamServerBaseRequest request, HttpRequestMessage httpRequest)
        {
            var requestStream = request.GetRequestBody();

            if (IsBodyRequired(request.HttpVerb))
            {
                // Length needs a seekable stream. Other verbs skip this check, so a GET with an
                // empty stream still gets empty content.
                if (requestStream == null || requestStream.Length == 0)
                {
                    throw new ArgumentException(
                        $"Request body null or empty. Request body required for requests to:{request.ServicePath}");
                }
            }

            if (requestStream == null)
                return;

            httpRequest.Content = new StreamContent(requestStream);
            var requestHeaders = httpRequest.Content.Headers;

            // Content-Type belongs on the content headers, so it is added there from the request.
            requestHeaders?.Add("Content-type", request.ContentType);
        }

        /// <summary>
        /// Free-text values are Base64-encoded, as the final X-Telrario-Header-Encoding header
        /// announces; Application-Language and Report-Hash are plain. Server headers need a Server,
        /// application headers an Application.
        /// </summary>
        private void AddHttpHeaders(ITeamServerRequest request, HttpRequestMessage httpRequest)
        {
            httpRequest.Headers.Add("X-Telrario-Agent", _agentVersionHeader);

            var server = request.Server;
            if (server != null)
            {
                httpRequest.Headers.Add("Server-Type", EncodingUtil.Base64Encode(server.ServerType));
                httpRequest.Headers.Add("Server-Path", EncodingUtil.Base64Encode(server.ServerPath));
                httpRequest.Headers.Add("Server-Name", EncodingUtil.Base64Encode(server.ServerName));
            }

            var application = request.Application;
            if (application != null)
            {
                httpRequest.Headers.Add("Application-Name", EncodingUtil.Base64Encode(application.AppName));
                httpRequest.Headers.Add("Application-Path", EncodingUtil.Base64Encode(application.VirtualPath));
                httpRequest.Headers.Add("Application-Language", _agentLanguage);

                if (!string.IsNullOrEmpty(application.VersionTag))
                {
                    httpRequest.Headers.Add("Application-Version", EncodingUtil.Base64Encode(application.VersionTag));
                }
            }

            // Only trace requests carry a Report-Hash header.
            if (request is TraceRequest)
            {
                httpRequest.Headers.Add("Report-Hash", request.GetDataHash().ToString());
            }

            httpRequest.Headers.Add("X-Telrario-Header-Encoding", "Base64");
        }

        /// <summary>
        /// Maps the verb enum to a new HttpMethod, e.g. Post gives "POST"; a value outside these
        /// seven cases throws ArgumentOutOfRangeException.
        /// </summary>
        private static HttpMethod GetHttpMethod(TeamServerBaseRequest.HttpRequestMethod httpRequestMethod)
        {
            switch (httpRequestMethod)
            {
                case TeamServerBaseRequest.HttpRequestMethod.Post:
                    return new HttpMethod("POST");
                case TeamServerBaseRequest.HttpRequestMethod.Get:
                    return new HttpMethod("GET");
                case TeamServerBaseRequest.HttpRequestMethod.Put:
                    return new HttpMethod("PUT");
                case TeamServerBaseRequest.HttpRequestMethod.Delete:
                    return new HttpMethod("DELETE");
                case TeamServerBaseRequest.HttpRequestMethod.Head:
                    return new HttpMethod("HEAD");
                case TeamServerBaseRequest.HttpRequestMethod.Options:
                    return new HttpMethod("OPTIONS");
                case TeamServerBaseRequest.HttpRequestMethod.Trace:
                    return new HttpMethod("TRACE");
                default:
                    throw new ArgumentOutOfRangeException(nameof(httpRequestMethod), httpRequestMethod, null);
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// IsValid reports false first, unsubscribing stops a later config change from building a
        /// new client, cancelling stops default-token sends, and only then is the client disposed.
        /// </summary>
        public void Dispose()
        {
            _isValid = false;
            _config.ConfigChanged -= OnConfigChanged;
            _defaultCancellationTokenSource.Cancel();
            _httpClient.Dispose();
        }

        #endregion
    }
}
