/*
 * Sends TeamServerBaseRequest objects through one HttpClient that it builds from configuration:
 * base URL, API-Key and Authorization headers, an optional client certificate and an optional
 * proxy. It rebuilds that client whenever any configuration value changes, and whenever a periodic
 * DNS check finds the TeamServer host now resolves to a different first address. If api.url is not
 * absolute, the instance is marked invalid and every send returns a shared empty failure response.
 * Each send maps the verb, adds agent, server and application headers, attaches a body
 * (gzip-compressed above a size limit), logs the exchange and lets the request parse its own
 * reply.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServer;
using DalteNo.Utilities;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.Requests;

namespace Telrario.TeamServer4.Http
{
    /// <summary>
    /// Client for sending <see cref="TeamServerBaseRequest"/> requests synchronously/asynchronously
    /// using HttpClient.
    /// </summary>
    public class SystemNetHttpClient : IHttpClient, IDisposable
    {
        /// <summary>
        /// Compression applies only above this size: a 3000-byte body is sent raw and a 3001-byte
        /// body is gzipped.
        /// </summary>
        private const int COMPRESSION_LIMIT = 3000; // gzip above this number of bytes
        /// <summary>
        /// Token used by the overloads that take no explicit token; Dispose cancels it, so those
        /// sends end as failure responses.
        /// </summary>
        private readonly CancellationTokenSource _defaultCancellationTokenSource;

        private readonly IConfiguration _config;
        /// <summary>
        /// First address the TeamServer host resolved to during the last build whose lookup
        /// succeeded; null until a lookup succeeds.
        /// </summary>
        private IPAddress _currentTeamServerIp;
        /// <summary>
        /// Replaced wholesale on each rebuild; SendAsync takes a local copy, so a send in progress
        /// keeps the client it started with.
        /// </summary>
        private HttpClient _httpClient;
        private readonly ITeamServerRequestLog _logAdapter;
        private readonly IHttpClientHandlerProxyFactory _proxyFactory;
        private readonly IClientCertificateFactory _certificateFactory;
        private bool _disposed;
        private readonly PeriodicActionRunner _dnsCheckTimer;
        private readonly string _agentLanguage;
        private readonly string _agentVersionHeader;
        /// <summary>
        /// Starts true, goes false only when api.url is not an absolute URI, and is set back to
        /// true by the next successful build.
        /// </summary>
        private bool _isValid = true;
        /// <summary>
        /// One static empty response, returned for invalid, disposed, cancelled or timed-out sends,
        /// so callers receive the same instance each time.
        /// </summary>
        private static readonly TeamServerResponse _failureResponse = new TeamServerResponse();

        public SystemNetHttpClient(IConfiguration config, ITeamServerRequestLog logAdapter, IAgentLangUtil agentLangUtil,
            IHttpClientHandlerProxyFactory proxyFactory, IClientCertificateFactory certificateFactory)
        {
            _config = config;
            _logAdapter = logAdapter;
            _proxyFactory = proxyFactory;
            _certificateFactory = certificateFactory;
            _agentLanguage = agentLangUtil.GetAgentLanguage();
            // The X-Telrario-Agent value is the agent language and VersionUtil.CurrentVersion
            // joined by one space, computed once here.
            _agentVersionHeader = $"{_agentLanguage} {VersionUtil.CurrentVersion}";
            // Gives _httpClient a value even when api.url is invalid and the build below returns
            // early.
            _httpClient = new HttpClient();
            // ServicePointManager settings are process-wide statics, so this limit and the TLS
            // choice below apply beyond this client.
            ServicePointManager.DefaultConnectionLimit = 20; // http://stackoverflow.com/a/1041366
            // TLS is set once, before the first client is built, and is not re-read when
            // configuration changes.
            SetTlsVersion();

            InitializeHttpClientFromConfig();
            _defaultCancellationTokenSource = new CancellationTokenSource();
            _config.ConfigChanged += ConfigChanged;
            // Hands RecreateClientIfDnsChanged and a 30-minute interval to PeriodicActionRunner,
            // created after the first build so the DNS baseline may already be set.
            _dnsCheckTimer = new PeriodicActionRunner(RecreateClientIfDnsChanged, TimeSpan.FromMinutes(30), true);
        }

        public bool IsValid()
        {
            return _isValid;
        }

        private void InitializeHttpClientFromConfig()
        {
            // Every setting is read fresh, so this one method serves both the first build and each
            // rebuild.
            string baseUrl = _config.GetStringValue("api.url");
            //verify the URL is correct before assigning to BaseUrl
            if (!Uri.IsWellFormedUriString(baseUrl, UriKind.Absolute))
            {
                // The previous _httpClient stays in place, but SendAsync stops using it while
                // _isValid is false.
                _isValid = false;
                Logging.LogError("Invalid URL specified for TeamServer:{0}", baseUrl);
                return;
            }

            var httpClientHandler = CreateHttpClientHandler();
            if (_config.GetBoolValue("api.certificate.ignore_cert_errors"))
            {
                httpClientHandler.ServerCertificateCustomValidationCallback = delegate { return true; };
            }

            //We are creating this new httpClient with a new handler so we can set the proxy there instead of the static method.
            var newHttpClient = new HttpClient(httpClientHandler, false){ BaseAddress = new Uri(baseUrl) };
            
            //clear any old values.  
            newHttpClient.DefaultRequestHeaders.Clear();
            // Header failures are only logged; the client is still installed with whatever headers
            // were added.
            var apiKey = _config.GetStringValue("api.api_key");
            if (!newHttpClient.DefaultRequestHeaders.TryAddWithoutValidation("API-Key", apiKey))
            {
                Logging.LogError("Failed to add API-Key header to HttpClient.");
            }

            var userName = _config.GetStringValue("api.user_name");
            var authorizationKey = _config.GetStringValue("api.service_key");
            if (!newHttpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", HttpUtil.CreateAuthKey(userName, authorizationKey)))
            {
                Logging.LogError("Failed to add Authorization header to HttpClient.");
            }
            
            // only update the client if everything else worked
            _httpClient = newHttpClient;
            // The new client is installed before the DNS lookup, so a failed lookup never blocks
            // the rebuild.
            _isValid = true;

            // This is here to monitor when the team server dns changes.
            try
            {
                // The first resolved address becomes the baseline that RecreateClientIfDnsChanged
                // compares against; on a SocketException the previous baseline remains.
                var ipEntries = Dns.GetHostEntry(new Uri(baseUrl).DnsSafeHost);
                if (ipEntries?.AddressList?.Length > 0)
                {
                    _currentTeamServerIp = ipEntries.AddressList[0];
                }
            }
            catch (SocketException ex)
            {
                Logging.LogWarning($"Could not get DNS for {baseUrl}.  Check that Telrario is available.");
                Logging.LogDebug(() => $"DNS lookup error: {ex}");
            }
        }

        /// <summary>
        /// Create a configured http client handler for http client creation
        /// </summary>
        /// <returns>A configured <see cref="HttpClientHandler"/>.</returns>
        private HttpClientHandler CreateHttpClientHandler()
        {
            // Unlike the handler in TeamServerHttpClientFactory, this one leaves AllowAutoRedirect
            // at the HttpClientHandler default, so redirects are followed.
            var httpClientHandler = new HttpClientHandler
            {
                UseCookies = false
            };

            // The certificate and the proxy are each applied only when their factory reports
            // success; otherwise the handler keeps its defaults.
            if (_certificateFactory.TryCreate(out var certificate))
            {
                httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                httpClientHandler.ClientCertificates.Add(certificate);
            }

            if (_proxyFactory.TryCreate(out var webProxy))
            {
                httpClientHandler.UseProxy = true;
                httpClientHandler.Proxy = webProxy;
            }

            return httpClientHandler;
        }

        private void SetTlsVersion()
        {
            var tlsVersion = _config.GetStringValue("api.tls_versions");
            // An empty or missing api.tls_versions value selects Tls, Tls11 and Tls12 together.
            if (string.IsNullOrEmpty(tlsVersion))
            {
                Logging.LogInfo(() => "TLS Version not set in configuration. Using default: (Tls|Tls11|Tls12).");
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                return;
            }

            var securityProtocol = GetSecurityProtocolFromConfigValue(tlsVersion);
            Logging.LogInfo(() => $"TLS Version set to '{securityProtocol}' from config value:'{tlsVersion}'.");
            ServicePointManager.SecurityProtocol = securityProtocol;
        }

        /// <summary>
        /// Gets a valid SecurityProtocol. Must match documentation and other agents.
        /// Will default to most secure if not valid.
        /// </summary>
        /// <param name="tlsVersion"></param>
        /// <returns></returns>
        public static SecurityProtocolType GetSecurityProtocolFromConfigValue(string tlsVersion)
        {
            // The input must not be null. Lower-casing it and removing spaces lets "(Tls | Tls11 |
            // Tls12)" match "(tls|tls11|tls12)".
            tlsVersion = tlsVersion.ToLower();
            tlsVersion = tlsVersion.Replace(" ", null);
            switch (tlsVersion)
            {
                // "ssl3" is recognised only so that it is replaced by the combined Tls, Tls11,
                // Tls12 default.
                case "ssl3":
                {
                    Logging.LogWarning("TLS Version set to invalid value (Ssl3). Using more secure default: (Tls|Tls11|Tls12).");
                    return SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                case "tls":
                {
                    return SecurityProtocolType.Tls;
                }
                case "tls11":
                {
                    return SecurityProtocolType.Tls11;
                }
                case "tls12":
                {
                    return SecurityProtocolType.Tls12;
                }
                // Only these exact combinations, in this order, are recognised; "(tls12|tls)" or a
                // value missing its parentheses falls through to the default.
                case "(tls|tls11)":
                {
                    return SecurityProtocolType.Tls | SecurityProtocolType.Tls11;
                }
                case "(tls11|tls12)":
                {
                    return SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                case "(tls|tls11|tls12)":
                {
                    return SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
            }

            Logging.LogWarning("TLS Version value '{0}' in configuration is not valid. Using default: (Tls|Tls11|Tls12).", tlsVersion);
            return SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        private void RecreateClientIfDnsChanged()
        {
            // The host comes from api.url as configured now, so a URL changed in configuration is
            // also resolved here.
            var baseUriDns = new Uri(_config.GetStringValue("api.url")).DnsSafeHost;

            IPHostEntry ipEntries;
            try
            {
                ipEntries = Dns.GetHostEntry(baseUriDns);
            }
            catch (SocketException ex)
            {
                // A failed lookup skips this round and leaves both the current client and the
                // baseline untouched.
                Logging.LogDebug(() => $"DNS lookup error: {ex}");
                return;
            }

            // Only the first address is compared, so a reordering of the same addresses also
            // counts as a change. A null baseline from no earlier successful lookup differs from
            // any address and forces a rebuild.
            if (ipEntries?.AddressList?.Length > 0)
            {
                var newTeamServerIp = ipEntries.AddressList[0];

                if (!newTeamServerIp.Equals(_currentTeamServerIp))
                {
                    Logging.LogInfo($"TeamServer DNS change detected. " +
                                    $"Refreshing connection. Previous address: {_currentTeamServerIp}. " +
                                    $"New address: {newTeamServerIp}.");
                    // The rebuild also refreshes the baseline from a new lookup.
                    InitializeHttpClientFromConfig();
                }
            }
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Any changed key triggers a rebuild, not only api.* keys, so unrelated configuration
            // edits also replace the client.
            InitializeHttpClientFromConfig();
        }

        public TeamServerResponse Send(TeamServerBaseRequest request)
        {
            // Blocks the calling thread until the async send finishes; exceptions reach the caller
            // wrapped in the AggregateException that Task.Result throws.
            return SendAsync(request).Result;
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request)
        {
            return await SendAsync(request, _defaultCancellationTokenSource.Token);
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken)
        {
            // Checked before any request is built, so an invalid configuration never reaches the
            // header or body code.
            if (!_isValid)
            {
                return _failureResponse;
            }

            // The local copy keeps this send on one client even if a rebuild or Dispose swaps
            // _httpClient meanwhile.
            var client = _httpClient;
            var httpMethod = GetHttpMethod(request.HttpVerb);
            using (var httpRequest = new HttpRequestMessage(httpMethod, request.ServicePath))
            {
                // Headers and then the body are built before the try block. AddRequestBody can
                // throw ArgumentException here for an empty PUT or POST body, and that exception
                // propagates to the caller.
                AddHttpHeaders(request, httpRequest);
                var requestBody = AddRequestBody(request, httpRequest);

                try
                {
                    // After Dispose, _httpClient is null and the local copy may be too, so this
                    // check comes before the client is used.
                    if (_disposed)
                    {
                        return _failureResponse;
                    }

                    if (connectionCancellationToken.IsCancellationRequested)
                    {
                        return _failureResponse;
                    }
                    
                    var requestLogger = new RequestLogger(_logAdapter, client, _config);
                    requestLogger.LogRequestInfo(httpRequest, requestBody);

                    TeamServerResponse teamServerResponse;
                    try
                    {
                        // The request itself parses the response, and the exchange is logged only
                        // after parsing succeeds, so a parse exception skips the response log and
                        // propagates.
                        var httpResponse = await client.SendAsync(httpRequest, connectionCancellationToken);
                        var telrarioHttpResponse = TelrarioHttpResponseMessage.Create(httpResponse);
                        teamServerResponse = await request.ProcessHttpResponseAsync(telrarioHttpResponse);
                        requestLogger.LogResponse(request, httpRequest, requestBody, httpResponse, teamServerResponse);
                    }
                    catch (Exception ex) when (ex is TaskCanceledException || ex is OperationCanceledException)
                    {
                        // Cancellation through the token, including an HttpClient timeout
                        // surfacing as TaskCanceledException, becomes the shared failure response
                        // instead of an exception.
                        teamServerResponse = _failureResponse;
                    }

                    return teamServerResponse;
                }
                catch (AggregateException ex)
                {
                    // Flatten merges nested AggregateExceptions into one before rethrowing; other
                    // exception types pass through unchanged.
                    throw ex.Flatten();
                }
            }
        }

        private bool IsBodyRequired(TeamServerBaseRequest.HttpRequestMethod verb)
        {
            // PUT and POST must carry a body; other verbs send one only if the request supplies
            // it.
            return verb == TeamServerBaseRequest.HttpRequestMethod.Put ||
                   verb == TeamServerBaseRequest.HttpRequestMethod.Post;
        }

        private byte[] AddRequestBody(TeamServerBaseRequest request, HttpRequestMessage httpRequest)
        {
            var bodyBytes = request.GetRequestBody();

            if (IsBodyRequired(request.HttpVerb))
            {
                // An empty array counts as missing for PUT and POST, but for any other verb a
                // zero-length array is still attached as empty content.
                if (bodyBytes == null || bodyBytes.Length == 0)
                {
                    throw new ArgumentException($"Request body null or empty. " +
                                                $"Request body required for requests to:" +
                                                $"{request.ServicePath}");
                }
            }

            if (bodyBytes == null)
            {
                return null;
            }

            // Compressed bytes are sent with both the standard Content-Encoding header and the
            // X-Telrario-Encoding header set to gzip.
            if (bodyBytes.Length > COMPRESSION_LIMIT)
            {
                using (var ms = new MemoryStream())
                {
                    // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed,
                    // and disposing the GZipStream first writes out the complete gzip data before
                    // ToArray reads it.
                    using (var gzipStream = new GZipStream(ms, CompressionMode.Compress, leaveOpen: true))
                    {
                        gzipStream.Write(bodyBytes, 0, bodyBytes.Length);
                    }
                    httpRequest.Content = new ByteArrayContent(ms.ToArray());
                }

                httpRequest.Content.Headers.Add("X-Telrario-Encoding", "gzip");
                httpRequest.Content.Headers.ContentEncoding.Add("gzip");
            }
            else
            {
                httpRequest.Content = new ByteArrayContent(bodyBytes);
            }

            // The request's ContentType is added in both branches, after the content object
            // exists.
            httpRequest.Content.Headers?.Add("Content-type", request.ContentType);
            // The uncompressed bytes are returned for request and response logging, not the bytes
            // actually sent.
            return bodyBytes;
        }

        private void AddHttpHeaders(TeamServerBaseRequest request, HttpRequestMessage httpRequest)
        {
            // This header is added to every request, whether or not server or application info is
            // present.
            httpRequest.Headers.Add("X-Telrario-Agent", _agentVersionHeader);
            
            switch (request.Server)
            {
                // The type pattern does not match null, so a request without server info omits
                // these headers. The values are Base64-encoded, which the
                // X-Telrario-Header-Encoding header added at the end declares.
                case IRequestServerInfo requestServerInfo:
                    httpRequest.Headers.Add("Server-Type", EncodingUtil.Base64Encode(requestServerInfo.ServerType));
                    httpRequest.Headers.Add("Server-Path", EncodingUtil.Base64Encode(requestServerInfo.ServerPath));
                    httpRequest.Headers.Add("Server-Name", EncodingUtil.Base64Encode(requestServerInfo.ServerName));
                    break;
            }
            
            switch (request.Application)
            {
                case IRequestApplicationInfo requestApplicationInfo:
                    httpRequest.Headers.Add("Application-Name", EncodingUtil.Base64Encode(requestApplicationInfo.AppName));
                    httpRequest.Headers.Add("Application-Path", EncodingUtil.Base64Encode(requestApplicationInfo.VirtualPath));
                    // The language header is sent as plain text, unlike the other application
                    // headers.
                    httpRequest.Headers.Add("Application-Language", _agentLanguage);
                    // Application-Version is sent only when the version tag is non-empty.
                    if (!string.IsNullOrEmpty(requestApplicationInfo.VersionTag))
                    {
                        httpRequest.Headers.Add("Application-Version", EncodingUtil.Base64Encode(requestApplicationInfo.VersionTag));
                    }
                    break;
            }

            if (request is TraceRequest)
            {
                // Only TraceRequest instances get the data hash header.
                httpRequest.Headers.Add("Report-Hash", request.GetDataHash().ToString());
            }
            httpRequest.Headers.Add("X-Telrario-Header-Encoding", "Base64");
        }

        private HttpMethod GetHttpMethod(TeamServerBaseRequest.HttpRequestMethod httpRequestMethod)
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
                    // Any enum value other than the seven mapped verbs throws instead of being
                    // sent.
                    throw new ArgumentOutOfRangeException(nameof(httpRequestMethod), httpRequestMethod, null);
            }
        }

        #region dispose methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// If set to true, it means that the Dispose method has been
        /// called to clean up all the resources. If this is a finalizer
        /// call, then set it to false and clean up only unmanaged
        /// resources (or do nothing since the finalizer only cares about
        /// unmanaged resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls return here, so cancellation and disposal run at most once.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_httpClient != null)
                {
                    // Cancelling first ends pending sends that use the default token, which
                    // SendAsync turns into failure responses, before the client itself is
                    // disposed.
                    _defaultCancellationTokenSource.Cancel();
                    _httpClient.Dispose();
                    _httpClient = null;
                }

                // The DNS check runner is disposed in the same teardown as the client.
                _dnsCheckTimer?.Dispose();
            }

            // The flag is set even when disposing is false, so SendAsync treats the instance as
            // disposed either way.
            _disposed = true;
        }

        #endregion
    }
}
