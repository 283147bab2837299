using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using Telrario.TeamServer.Factories;
using Telrario.TeamServer.Handlers;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.Utilities;
using NLog;
using HttpUtil = Telrario.TeamServer.Utilities.HttpUtil;

namespace Telrario.TeamServer.Http
{
    /// <inheritdoc />
    /// <summary>
    /// Generic Http Client used to communicate with Telrario TeamServer
    /// </summary>
    public class TeamServerHttpClientWrap : ITeamServerHttpClientWrap, IDisposable
    {
        // Constants
        private static readonly ILogger Logger = NLogManager.CreateLogger("TeamServerHttpClientWrap");
        
        private readonly IConfiguration _config;
        private readonly ITeamServerHttpClientFactory _httpClientFactory;
        
        // Agent Properties
        private readonly string _agentLanguage;
        private readonly string _agentVersionHeader;
        private readonly ProductInfoHeaderValue _agentUserAgentProduct;
        
        // Cancellation Tokens
        private readonly CancellationTokenSource _defaultCancellationTokenSource;
        
        private HttpClient _httpClient;
        
        private bool _isValid = true;

        private static readonly TeamServerResponse FailedResponse = new TeamServerResponse();

        public TeamServerHttpClientWrap(IConfiguration config, IAgentLangUtil agentLangUtil, ITeamServerHttpClientFactory httpClientFactory)
        {
            _config = config;
            
            _agentLanguage = agentLangUtil.GetAgentLanguage();
            
            _httpClientFactory = httpClientFactory;
            
            _defaultCancellationTokenSource = new CancellationTokenSource();
            
            // With a language of "X" and version 4.1.0 this gives "X 4.1.0". It is built once
            // because the version does not change at runtime.
            _agentVersionHeader = string.Format("{0} {1}", _agentLanguage, VersionUtil.CurrentVersion.ToString());
            
            _agentUserAgentProduct = new ProductInfoHeaderValue(agentLangUtil.GetUserAgentProductName(), VersionUtil.CurrentVersion.ToString());
            
            // The client is built before subscribing, so _httpClient is set before any change
            // event can replace it.
            InitializeHttpClientFromConfig();

            _config.ConfigChanged += OnConfigChanged;
        }

        [PreJit]
        public static void PreJit()
        {
            // Creates a request and discards it, so the web request types are loaded before the
            // first real send. Nothing is sent.
            _ = (HttpWebRequest)WebRequest.Create(new Uri("http://localhost"));
        }

        /// <summary>
        /// Returns weather the current http client is valid
        /// </summary>
        /// <returns></returns>
        [MemberNotNullWhen(true, nameof(_httpClient))]
        public bool IsValid()
        {
            return _isValid;
        }

        /// <summary>
        /// Creates the HttpClient using the Agent Configuration
        /// </summary>
        private void InitializeHttpClientFromConfig()
        {
            // Each call builds a new client and configures its default headers before storing it
            // at the end. Senders keep the previous client until that single assignment.
            var httpClient = _httpClientFactory.CreateHttpClient();

            var apiKey = _config.GetStringValue("api.api_key");

            // All Teamserver requests require an API key
            var addApiKeyHeader = httpClient.DefaultRequestHeaders.TryAddWithoutValidation("API-Key", apiKey);
            // A failed add is only logged. The client is still installed, and its requests go out
            // without this header.
            if (!addApiKeyHeader)
            {
                Logger.Error("Failed to add API-Key header to HttpClient.");
            }
            
            var userName = _config.GetStringValue("api.user_name");
            var serviceKey = _config.GetStringValue("api.service_key");

            // The Authorization value comes from the user name and service key, so changing either
            // of them needs a rebuild.
            var addAuthHeader = httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", HttpUtil.CreateAuthKey(userName, serviceKey));
            if (!addAuthHeader)
            {
                Logger.Error("Failed to add Authorization header to HttpClient.");
            }

            _httpClient = httpClient;
        }

        /// <summary>
        /// Reinitializes agent Teamserver config on changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e">Event args from Configuration</param>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Rebuilds on every configuration change, whichever keys changed; the event args are
            // not read.
            InitializeHttpClientFromConfig();
        }

        /// <summary>
        /// Sends request to teamserver with no cancellation token
        /// </summary>
        /// <param name="request"></param>
        public TeamServerResponse Send(TeamServerBaseRequest request)
        {
            // Blocks the calling thread until the send finishes; the send runs on a pool thread so
            // it never needs the blocked thread to continue. Failures surface wrapped in an
            // AggregateException from Task.Result.
            return Task.Run(() => SendAsync(request)).Result;
        }

        /// <summary>
        /// Sends Async request to teamserver with no cancellation token
        /// </summary>
        /// <param name="request"></param>
        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request)
        {
            // This token is cancelled only in Dispose, so sends made through this overload are
            // aborted on dispose.
            return await SendAsync(request, _defaultCancellationTokenSource.Token);
        }

        /// <summary>
        /// Sends Async request to teamserver with connection Cancellation Token
        /// </summary>
        /// <param name="request"></param>
        /// <param name="connectionCancellationToken"></param>
        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken)
        {
            var httpVerb = request.HttpVerb;
            var httpRequestMethod = GetHttpMethod(httpVerb);

            var httpRequest = new HttpRequestMessage(httpRequestMethod, request.ServicePath);
            
            AddHttpHeaders(request, httpRequest);
            AddRequestBody(request, httpRequest);
            
            // The field is read at send time, so a request sent during a config change uses
            // whichever client is current. Non-success status codes do not throw here; the
            // request's ProcessHttpResponse turns them into a TeamServerResponse.
            var httpResponse = await _httpClient.SendAsync(httpRequest, connectionCancellationToken);
            return await request.ProcessHttpResponse(TelrarioHttpResponseMessage.Create(httpResponse));
        }

        /// <summary>
        /// Returned if the Send Request Message VERB requires a body
        /// </summary>
        /// <param name="verb">HttpRequestMethod</param>
        /// <returns>in body is required</returns>
        private static bool IsBodyRequired(TeamServerBaseRequest.HttpRequestMethod verb)
        {
            // Only PUT and POST must carry a body. Other verbs still get one attached when
            // GetRequestBody returns a stream.
            return verb == TeamServerBaseRequest.HttpRequestMethod.Put || verb == TeamServerBaseRequest.HttpRequestMethod.Post;
        }

        /// <summary>
        /// Adds the RequestBody give
        /// </summary>
        /// <param name="request"></param>
        /// <param name="httpRequest"></param>
        /// <exception cref="ArgumentException">if request demands a body and the body is not provided</exception>
        private static void AddRequestBody(TeamServerBaseRequest request, HttpRequestMessage httpRequest)
        {
            var bodyRequired = IsBodyRequired(request.HttpVerb);
            var requestBody = request.GetRequestBody();
            // The empty check applies only to required bodies. A non-null empty stream on GET or
            // DELETE is still attached as content.
            if (bodyRequired && (requestBody == null || requestBody.Length == 0))
            {
                throw new ArgumentException("Request body null or empty. Request body required for requests to:" + request.ServicePath);
            }
            
            // Exit if we don't have any content
            if (requestBody == null) return;

            httpRequest.Content = new StreamContent(requestBody);

            var httpContentHeaders = httpRequest.Content.Headers;
            // Add validates the value and throws FormatException on a malformed content type,
            // unlike the unvalidated adds used for the client headers.
            httpContentHeaders?.Add("Content-type", request.ContentType);
        }

        /// <summary>
        /// Adds the Common HTTP Request Headers
        /// </summary>
        private void AddHttpHeaders(ITeamServerRequest request, HttpRequestMessage httpRequest)
        {
            httpRequest.Headers.Add("X-Telrario-Agent", _agentVersionHeader);
            httpRequest.Headers.UserAgent.Add(_agentUserAgentProduct);
            
            // header which represents the current server
            var requestServer = request.Server;
            // Server and application names and paths are Base64-encoded so that any characters in
            // them are legal header values. The header at the end announces this encoding.
            if (requestServer != null)
            {
                httpRequest.Headers.Add("Server-Type", EncodingUtil.Base64Encode(requestServer.ServerType));
                httpRequest.Headers.Add("Server-Path", EncodingUtil.Base64Encode(requestServer.ServerPath));
                httpRequest.Headers.Add("Server-Name", EncodingUtil.Base64Encode(requestServer.ServerName));
            }

            var requestApplication = request.Application;
            if (requestApplication != null)
            {
                httpRequest.Headers.Add("Application-Name", EncodingUtil.Base64Encode(requestApplication.AppName));
                httpRequest.Headers.Add("Application-Path", EncodingUtil.Base64Encode(requestApplication.VirtualPath));
                // The language is sent as plain text, not Base64.
                httpRequest.Headers.Add("Application-Language", _agentLanguage);
                // Application-Version is left out when the tag is null or empty. The other
                // application headers are always sent.
                if (!string.IsNullOrEmpty(requestApplication.VersionTag))
                {
                    httpRequest.Headers.Add("Application-Version", EncodingUtil.Base64Encode(requestApplication.VersionTag));
                }
            }
            
            // Trace requests are the only ones sent with a Report-Hash (the finding's hash).
            if (request is TraceRequest)
            {
                httpRequest.Headers.Add("Report-Hash", request.GetDataHash().ToString());
            }
            httpRequest.Headers.Add("X-Telrario-Header-Encoding", "Base64");
        }

        /// <summary>
        /// Converts a TeamServerBaseRequest.HttpRequestMethod to a HttpMethod
        /// </summary>
        /// <param name="httpRequestMethod"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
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
                    // Any value outside these seven verbs fails before a request is built.
                    throw new ArgumentOutOfRangeException(nameof(httpRequestMethod), httpRequestMethod, null);
            }
        }
        
        public void Dispose()
        {
            // Unsubscribes first so a config change during disposal cannot build a new client
            // after the old one is disposed.
            _config.ConfigChanged -= OnConfigChanged;
            _defaultCancellationTokenSource.Cancel();
            _httpClient?.Dispose();
        }
    }
}
