/*
 * Sends agent requests to the team server through an HttpClient that carries API-Key and
 * Authorization default headers read from configuration. The client is rebuilt with fresh headers
 * whenever the configuration changes. Each send builds an HttpRequestMessage from the request's
 * verb, URL, body and metadata headers, then turns the reply into a TeamServerResponse.
 * Cancellations and other send failures are logged and return one shared empty response. Dispose
 * unhooks the config event, cancels the default token and disposes the client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using Telrario.TeamServer.Factories;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.Utilities;
using NLog;
using IAgentLangUtil = DalteNo.Utilities.IAgentLangUtil;
using EncodingUtil = DalteNo.Utilities.EncodingUtil;
using VersionUtil = DalteNo.Utilities.VersionUtil;

namespace Telrario.TeamServer.Http
{
    public class TeamServerHttpClientWrap : ITeamServerHttpClientWrap, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("TeamServerHttpClientWrap");

        private readonly IConfiguration _config;
        private readonly ITeamServerHttpClientFactory _httpClientFactory;
        private readonly string                       _agentLanguage;
        private readonly string                  _agentVersionHeader;
        private readonly ProductInfoHeaderValue _agentUserAgentProduct;

        /// <summary>
        /// Supplies the token for SendAsync calls made without one. It is canceled in Dispose, so
        /// requests still in flight on it end through the cancellation path.
        /// </summary>
        private readonly CancellationTokenSource _defaultCancellationTokenSource;

        /// <summary>
        /// Replaced as a whole on each config change, so requests started afterwards use the new
        /// credentials.
        /// </summary>
        private HttpClient? _httpClient;
        private bool        _isValid = true;

        /// <summary>
        /// One shared instance is returned for every failed send, so callers receive the same
        /// object each time.
        /// </summary>
        private static readonly TeamServerResponse FailedResponse = new TeamServerResponse();

        public TeamServerHttpClientWrap(IConfiguration config, IAgentLangUtil agentLangUtil, ITeamServerHttpClientFactory httpClientFactory)
        {
            _config            = config;
            _httpClientFactory = httpClientFactory;
            _agentLanguage     = agentLangUtil.GetAgentLanguage();

            _agentUserAgentProduct = new ProductInfoHeaderValue(agentLangUtil.GetUserAgentProductName(), VersionUtil.CurrentVersion.ToString());

            // Sent as X-Telrario-Agent, in the form "<language> <version>".
            _agentVersionHeader = $"{_agentLanguage} {VersionUtil.CurrentVersion}";

            // Runs before the event subscription, so _httpClient is set before any send can
            // happen.
            InitializeHttpClientFromConfig();
            _config.ConfigChanged += OnConfigChanged;

            _defaultCancellationTokenSource = new CancellationTokenSource();
        }

        [PreJit]
        public static void PreJit()
        {
            // Creates a web request object for localhost without sending it.
            HttpWebRequest _ = (HttpWebRequest)WebRequest.Create(new Uri("http://localhost"));
        }

        /// <summary>
        /// Tells the compiler that _httpClient is non-null whenever this returns true.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, nameof(_httpClient))]
        public bool IsValid()
        {
            return _isValid;
        }

        private void InitializeHttpClientFromConfig()
        {
            var httpClient = _httpClientFactory.CreateHttpClient();

            var apiKey = _config.GetStringValue("api.api_key");
            // TryAddWithoutValidation skips header format checks. A failure is only logged, and
            // the client is still used without the header.
            var addedHeader = httpClient.DefaultRequestHeaders.TryAddWithoutValidation("API-Key", apiKey);
            if (!addedHeader)
            {
                Logger.Error("Failed to add API-Key header to HttpClient.");
            }
            
            var apiUserName   = _config.GetStringValue("api.user_name");
            var apiServiceKey = _config.GetStringValue("api.service_key");
            if (!httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", HttpUtil.CreateAuthKey(apiUserName, apiServiceKey)))
            {
                Logger.Error("Failed to add Authorization header to HttpClient.");
            }

            // Assigned only after both default headers are added, so no request sees a client with
            // partial headers.
            _httpClient = httpClient;
        }

        private void OnConfigChanged(object? sender, ConfigValuesChangedEventArgs e)
        {
            InitializeHttpClientFromConfig();
        }

        public TeamServerResponse Send(TeamServerBaseRequest request)
        {
            // Runs the async send on the thread pool and blocks for its result. An
            // ArgumentException from AddRequestBody surfaces here wrapped in an
            // AggregateException.
            return Task.Run(() => SendAsync(request)).Result;
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request)
        {
            return await SendAsync(request, _defaultCancellationTokenSource.Token);
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken)
        {
            using var httpRequest = new HttpRequestMessage(GetHttpMethod(request.HttpVerb), request.FullUrl);
            // Called outside the try, so a missing required body throws to the caller instead of
            // returning FailedResponse.
            AddRequestBody(request, httpRequest);
            AddHttpHeaders(request, httpRequest);

            try
            {
                HttpResponseMessage httpResponse =
                    await _httpClient.SendAsync(httpRequest, connectionCancellationToken);

                TeamServerResponse teamServerResponse =
                    await TeamServerResponse.CreateTeamServerResponseAsync(httpResponse);
                
                return teamServerResponse;
            }
            catch (Exception e) when (e is TaskCanceledException or OperationCanceledException)
            {
                Logger.Debug("Reporting request {0} canceled", request.GetType());
            }
            catch (Exception e)
            {
                // Logs the request type, URL, JSON body and full exception at info level, then
                // falls through to FailedResponse.
                Logger.Info("{0} on {1}:\r\nJSON: {2}\r\nStack: {3}"
                         , request.GetType()
                         , request.FullUrl
                         , request.ToJSON()
                         , e
                          );
            }

            return FailedResponse;
        }


        /// <summary>
        /// Only POST and PUT must carry a body. Every other verb may send one or none.
        /// </summary>
        private static bool IsBodyRequired(TeamServerBaseRequest.HttpRequestMethod verb)
        {
            return verb switch
            {
                 TeamServerBaseRequest.HttpRequestMethod.Post => true
               , TeamServerBaseRequest.HttpRequestMethod.Put  => true
               , _                                            => false
            };
        }

        private static void AddRequestBody(TeamServerBaseRequest request,
                                           HttpRequestMessage    httpRequest)
        {
            Stream? requestStream = request.GetRequestBody();
            // For example, a POST whose stream has length 0 throws, while a GET with a null stream
            // simply gets no content.
            if (IsBodyRequired(request.HttpVerb) && (requestStream == null || requestStream.Length == 0))
            {
                throw new ArgumentException($"Request body null or empty. Request body required for requests to:{request.ServicePath}");
            }

            if (requestStream == null) return;

            httpRequest.Content = new StreamContent(requestStream);
            // The content type comes from the request object, not from the stream.
            httpRequest.Content.Headers.Add("Content-type", request.ContentType);
        }

        private void AddHttpHeaders(ITeamServerRequest request, HttpRequestMessage httpRequest)
        {
            // Every request carries the agent version and User-Agent product, whether or not
            // server or application info is present.
            httpRequest.Headers.Add("X-Telrario-Agent", _agentVersionHeader);

            httpRequest.Headers.UserAgent.Add(_agentUserAgentProduct);
            
            IRequestServerInfo? serverInfo = request.Server;

            if (serverInfo != null)
            {
                // Server and application values are Base64 encoded, as announced by
                // X-Telrario-Header-Encoding, so arbitrary text such as paths stays valid in a
                // header.
                httpRequest.Headers.Add("Server-Type",  EncodingUtil.Base64Encode(serverInfo.ServerType));
                httpRequest.Headers.Add("Server-Path",  EncodingUtil.Base64Encode(serverInfo.ServerPath));
                httpRequest.Headers.Add("Server-Name",  EncodingUtil.Base64Encode(serverInfo.ServerName));
            }

            SensorsApplicationInfo? application = request.Application;

            if (application != null)
            {
                httpRequest.Headers.Add("Application-Name",     EncodingUtil.Base64Encode(application.AppName));
                httpRequest.Headers.Add("Application-Path",     EncodingUtil.Base64Encode(application.VirtualPath));
                // The language is sent as plain text, unlike the other application headers, which
                // are Base64-encoded.
                httpRequest.Headers.Add("Application-Language", _agentLanguage);
                

                // The version header is added only when a non-empty tag exists. Otherwise it is
                // omitted entirely rather than sent empty.
                if(application.VersionTag != null && !string.IsNullOrEmpty(application.VersionTag))
                    httpRequest.Headers.Add("Application-Version", EncodingUtil.Base64Encode(application.VersionTag));
            }

            // TraceRequest carries no Report-Hash. All other requests send their data hash as a
            // string.
            if (request is not TraceRequest)
            {
                httpRequest.Headers.Add("Report-Hash", request.GetDataHash().ToString());
            }

            // Added to every request, even when no Base64-encoded header was set.
            httpRequest.Headers.Add("X-Telrario-Header-Encoding", "Base64");
        }

        private static HttpMethod GetHttpMethod(TeamServerBaseRequest.HttpRequestMethod httpRequestMethod)
        {
            // Builds a new HttpMethod on each call. An unlisted enum value throws
            // ArgumentOutOfRangeException, which happens in SendAsync before the try and so
            // reaches the caller.
            return httpRequestMethod switch
            {
                 TeamServerBaseRequest.HttpRequestMethod.Post    => new HttpMethod("POST")
               , TeamServerBaseRequest.HttpRequestMethod.Get     => new HttpMethod("GET")
               , TeamServerBaseRequest.HttpRequestMethod.Put     => new HttpMethod("PUT")
               , TeamServerBaseRequest.HttpRequestMethod.Delete  => new HttpMethod("DELETE")
               , TeamServerBaseRequest.HttpRequestMethod.Head    => new HttpMethod("HEAD")
               , TeamServerBaseRequest.HttpRequestMethod.Options => new HttpMethod("OPTIONS")
               , TeamServerBaseRequest.HttpRequestMethod.Trace   => new HttpMethod("TRACE")
               , _ => throw new ArgumentOutOfRangeException(nameof(httpRequestMethod), httpRequestMethod, null)
            };
        }

        public void Dispose()
        {
            // Unsubscribes first, so a config change during disposal cannot build a new client
            // after the current one is disposed.
            _config.ConfigChanged -= OnConfigChanged;

            _defaultCancellationTokenSource.Cancel();
            _httpClient?.Dispose();
        }
    }
}
