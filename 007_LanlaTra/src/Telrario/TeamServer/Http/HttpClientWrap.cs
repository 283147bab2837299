/*
 * Sends requests to a team server through an HttpClient whose default headers carry the API-Key
 * and Authorization values read from configuration. The constructor builds that client and
 * subscribes to configuration changes, and each change builds a replacement client with fresh
 * credentials. SendAsync maps the request verb to an HttpMethod, adds per-request agent, server
 * and application headers, and attaches a body stream when there is one. It then sends with either
 * the caller's token or a token owned by the wrapper, and turns the reply into a
 * TeamServerResponse. Dispose unsubscribes, cancels the wrapper's token and disposes the current
 * client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using Telrario.TeamServer.Factories;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.Utilities;
using JetBrains.Annotations;

namespace Telrario.TeamServer.Http
{
    [UsedImplicitly]
    public class HttpClientWrap : IHttpClientWrap
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(HttpClientWrap));

        private static readonly TeamServerResponse FailedResponse = new TeamServerResponse();

        private readonly IConfiguration _config;

        private readonly ITeamServerHttpClientFactory _httpClientFactory;
        private readonly string _agentLanguage;
        private readonly string _agentVersionHeader;

        /// <summary>
        /// Supplies the token for the single-argument SendAsync, and is cancelled in Dispose so
        /// that any send started that way is cancelled.
        /// </summary>
        private readonly CancellationTokenSource _defaultCancellationTokenSource;

        private HttpClient _httpClient;

        private bool _isValid = true;

        public HttpClientWrap(
            IConfiguration config,
            IAgentLangUtil agentLangUtil,
            ITeamServerHttpClientFactory httpClientFactory)
        {
            _config = config;
            _httpClientFactory = httpClientFactory;
            _agentLanguage = agentLangUtil.GetAgentLanguage();
            // Joins the agent language and the current version with a space; AddHttpHeaders sends
            // the result as X-Telrario-Agent on every request.
            _agentVersionHeader = $"{_agentLanguage} {VersionUtil.CurrentVersion}";
            _defaultCancellationTokenSource = new CancellationTokenSource();
            InitializeHttpClientFromConfig();
            _config.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Warms up networking by creating and discarding a web request,
        /// so that subsequent first requests are faster.
        /// </summary>
        [PreJit]
        public static void PreJit()
        {
            var warmerRequest = (HttpWebRequest)WebRequest.Create(new Uri("http://localhost"));
        }

        public bool IsValid()
        {
            return _isValid;
        }

        private void InitializeHttpClientFromConfig()
        {
            // A new client is created on each call, and the headers set on it here apply to every
            // request sent through it.
            var httpClient = _httpClientFactory.CreateHttpClient();

            var apiKey = _config.GetStringValue("api.api_key");
            // TryAddWithoutValidation skips format checks, and a false result is only logged, so
            // the client is still installed without that header.
            if (!httpClient.DefaultRequestHeaders.TryAddWithoutValidation("API-Key", apiKey))
            {
                Logger.Error("Failed to add API-Key header to HttpClient.");
            }

            var userName = _config.GetStringValue("api.user_name");
            var serviceKey = _config.GetStringValue("api.service_key");
            if (!httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
                "Authorization",
                HttpUtil.CreateAuthKey(userName, serviceKey)))
            {
                Logger.Error("Failed to add Authorization header to HttpClient.");
            }

            // The client is swapped in only after both headers have been tried, so sends running
            // in the meantime keep using the previous client.
            _httpClient = httpClient;
        }

        private void OnConfigChanged([NotNull] object sender, [NotNull] ConfigValuesChangedEventArgs e)
        {
            InitializeHttpClientFromConfig();
        }

        public TeamServerResponse Send(TeamServerBaseRequest request)
        {
            // Blocks on the async path, so any failure surfaces as an AggregateException from
            // Result.
            return SendAsync(request).Result;
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request)
        {
            return await SendAsync(request, _defaultCancellationTokenSource.Token);
        }

        public async Task<TeamServerResponse> SendAsync(
            TeamServerBaseRequest request,
            CancellationToken connectionCancellationToken)
        {
            // An unknown verb throws ArgumentOutOfRangeException here, before any request message
            // is built.
            var httpMethod = GetHttpMethod(request.HttpVerb);

            var httpRequest = new HttpRequestMessage(httpMethod, request.ServicePath);
            AddHttpHeaders(request, httpRequest);
            // This can throw ArgumentException for a PUT or POST with an empty body, in which case
            // nothing is sent.
            AddRequestBody(request, httpRequest);

            // The status code is not checked here, so non-success replies are passed on to
            // CreateAsync as well; cancelling the token ends the send with an exception.
            var response = await _httpClient.SendAsync(httpRequest, connectionCancellationToken);
            return await TeamServerResponse.CreateAsync(response);
        }

        private static bool IsBodyRequired(TeamServerBaseRequest.HttpRequestMethod verb)
        {
            // Only PUT and POST must carry a body, but other verbs still send one if
            // GetRequestBody returns a stream.
            return verb == TeamServerBaseRequest.HttpRequestMethod.Put ||
                   verb == TeamServerBaseRequest.HttpRequestMethod.Post;
        }

        private static void AddRequestBody(
            [NotNull] TeamServerBaseRequest request,
            [NotNull] HttpRequestMessage httpRequest)
        {
            var body = request.GetRequestBody();

            if (IsBodyRequired(request.HttpVerb))
            {
                // A zero-length stream counts as missing, and reading Length throws
                // NotSupportedException for a stream that cannot seek.
                if (body == null || body.Length == 0)
                {
                    throw new ArgumentException(
                        $"Request body null or empty. Request body required for requests to:{request.ServicePath}");
                }
            }

            if (body == null)
            {
                return;
            }

            // StreamContent reads the body stream when the request is actually sent, not at this
            // point.
            httpRequest.Content = new StreamContent(body);

            var content = httpRequest.Content.Headers;
            if (content == null)
            {
                return;
            }

            // Add parses the value as a media type, so a malformed ContentType throws here.
            content.Add("Content-type", request.ContentType);
        }

        private void AddHttpHeaders(ITeamServerRequest request, HttpRequestMessage httpRequest)
        {
            var headers = httpRequest.Headers;

            // Always sent, unlike the server and application headers, which depend on what the
            // request carries.
            headers.Add("X-Telrario-Agent", _agentVersionHeader);

            var server = request.Server;
            if (server != null)
            {
                // Server and application values are Base64 encoded, as announced by the
                // X-Telrario-Header-Encoding header below. Application-Language is sent unencoded.
                httpRequest.Headers.Add("Server-Type", EncodingUtil.Base64Encode(server.ServerType));
                httpRequest.Headers.Add("Server-Path", EncodingUtil.Base64Encode(server.ServerPath));
                httpRequest.Headers.Add("Server-Name", EncodingUtil.Base64Encode(server.ServerName));
            }

            var application = request.Application;
            if (application != null)
            {
                httpRequest.Headers.Add("Application-Name", EncodingUtil.Base64Encode(application.AppName));
                httpRequest.Headers.Add("Application-Path", EncodingUtil.Base64Encode(application.VirtualPath));
                // The only application header not passed through Base64.
                httpRequest.Headers.Add("Application-Language", _agentLanguage);

                // Application-Version is left out when VersionTag is null or empty.
                if (!string.IsNullOrEmpty(application.VersionTag))
                {
                    httpRequest.Headers.Add("Application-Version", EncodingUtil.Base64Encode(application.VersionTag));
                }
            }

            if (request is TraceRequest)
            {
                // Only trace requests carry Report-Hash, the string form of their data hash.
                httpRequest.Headers.Add("Report-Hash", request.GetDataHash().ToString());
            }

            // Added on every request, even when no encoded header was sent.
            httpRequest.Headers.Add("X-Telrario-Header-Encoding", "Base64");
        }

        private static HttpMethod GetHttpMethod(TeamServerBaseRequest.HttpRequestMethod httpRequestMethod)
        {
            switch (httpRequestMethod)
            {
                case TeamServerBaseRequest.HttpRequestMethod.Post:
                    return HttpMethod.Post;

                case TeamServerBaseRequest.HttpRequestMethod.Get:
                    return HttpMethod.Get;

                case TeamServerBaseRequest.HttpRequestMethod.Put:
                    return HttpMethod.Put;

                case TeamServerBaseRequest.HttpRequestMethod.Delete:
                    return HttpMethod.Delete;

                case TeamServerBaseRequest.HttpRequestMethod.Head:
                    return HttpMethod.Head;

                case TeamServerBaseRequest.HttpRequestMethod.Options:
                    return HttpMethod.Options;

                case TeamServerBaseRequest.HttpRequestMethod.Trace:
                    return HttpMethod.Trace;

                // Any value outside the seven members mapped above ends up here.
                default:
                    throw new ArgumentOutOfRangeException(nameof(httpRequestMethod), httpRequestMethod, null);
            }
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
            // Only affects sends made through the single-argument overload; sends using a caller's
            // token are not cancelled.
            _defaultCancellationTokenSource.Cancel();
            _httpClient.Dispose();
        }
    }
}
