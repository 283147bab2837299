/*
 * Sends TeamServer requests through a System.Net.Http HttpClient built from configuration: base
 * URL, API-Key and Authorization headers, an optional client certificate and an optional proxy.
 * The constructor sets process-wide TLS protocols and a connection limit, builds the client,
 * subscribes to config changes and starts a 30-minute timer. Both the config event and the timer
 * call InitializeHttpClientFromConfig to replace _httpClient; the timer does so only when the
 * host's first resolved address differs from _currentTeamServerIp. SendAsync maps the verb, adds
 * headers and a body (gzipped above 3000 bytes), logs, sends, and hands the raw response to the
 * request to build the result. An invalid URL, disposal or cancellation yields the shared empty
 * FAILURE_RESPONSE instead of an exception.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages;
using NordaRel.Logs;
using System.Net.Security;
using DalteNo.Utilities;
using NordaRel.Requests;
using DalteNo.TeamServer;
using ITeamServerRequestLog = Telrario.TeamServer.Logs.ITeamServerRequestLog;
using Telrario.TeamServer4;
using Telrario.TeamServer4.Http;

namespace NordaRel.Http
{
    public class SystemNetHttpClient : IHttpClient
    {
        /// <summary>
        /// Bodies longer than this many bytes are gzip-compressed, e.g. a 3000-byte body goes out
        /// as is and a 3001-byte body is compressed.
        /// </summary>
        private const int COMPRESSION_LIMIT = 3000;

        /// <summary>
        /// Used when api.tls_versions is empty, unrecognised or ssl3; the combined flags let any of
        /// the three versions be negotiated.
        /// </summary>
        private const SecurityProtocolType DEFAULT_TLS_VERSION = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

        // This is a bit of a hack to get us to return failure from the right places.  We shouldn't be returning failure, we should be throwing and catching exceptions
        // in the appropriate places.  And handling things like in process apps that are archived (404 on a new app)
        //
        // An alternative would also be to return a new class that has more information like this, but that just seemed like adding complexity.
        private static readonly TeamServerResponse FAILURE_RESPONSE = new TeamServerResponse();

        /// <summary>
        /// Supplies the token for the overloads that take none; Dispose cancels it, so sends
        /// awaiting it are cancelled.
        /// </summary>
        private readonly CancellationTokenSource _defaultCancellationTokenSource;
        private readonly IConfig _config;
        /// <summary>
        /// First address resolved for the TeamServer host at the last initialisation; a failed
        /// lookup leaves it unchanged, and the DNS timer compares against it.
        /// </summary>
        private IPAddress _currentTeamServerIp;
        /// <summary>
        /// Replaced, never mutated, on config or DNS change; the constructor first assigns a bare
        /// HttpClient so the field is non-null even when the URL is invalid.
        /// </summary>
        private HttpClient _httpClient;
        private readonly ITeamServerRequestLog _logAdapter;
        private bool _disposed;
        /// <summary>
        /// Cleared when api.url is not a well-formed absolute URI; while false every send returns
        /// FAILURE_RESPONSE without touching the network.
        /// </summary>
        private bool _isValid = true;

        /// <summary>
        /// Runs RecreateClientIfDnsChanged every 30 minutes until disposed.
        /// </summary>
        private readonly PeriodicActionRunner _dnsCheckTimer;

        private readonly string _agentLanguage;
        /// <summary>
        /// Sent on every request as X-Telrario-Agent: the language, a space, then
        /// VersionUtil.CurrentVersion.
        /// </summary>
        private readonly string _agentVersionHeader;

        public SystemNetHttpClient(IConfig config, ITeamServerRequestLog logAdapter, string agentLanguage)
        {
            _config = config;
            _logAdapter = logAdapter;
            _agentLanguage = agentLanguage;
            _agentVersionHeader = string.Concat(agentLanguage, " ", VersionUtil.CurrentVersion);

            _httpClient = new HttpClient();
            // ServicePointManager settings are process-wide, so this limit of 20 connections per
            // endpoint affects every HTTP caller in the process, not only this client.
            ServicePointManager.DefaultConnectionLimit = 20;
            // TLS protocols are read only here, so a later config change rebuilds the client but
            // does not re-apply api.tls_versions.
            SetTlsVersion();

            InitializeHttpClientFromConfig();

            _defaultCancellationTokenSource = new CancellationTokenSource();

            // Subscribed after the first initialisation, so each later config change rebuilds the
            // client and its headers from scratch.
            _config.ConfigChanged += ConfigChanged;

            _dnsCheckTimer = new PeriodicActionRunner(RecreateClientIfDnsChanged, TimeSpan.FromMinutes(30), true);
        }

        public bool IsValid()
        {
            return _isValid;
        }

        private void InitializeHttpClientFromConfig()
        {
            var url = _config.GetStringValue("api.url");

            // A null, relative or malformed URL keeps the previous _httpClient and marks this
            // object invalid until a later config change supplies a good URL.
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                _isValid = false;
                Logging.LogError("Invalid URL specified for TeamServer:{0}", url);
                return;
            }

            // Reset here so a corrected URL in a later config change revives a client that was
            // marked invalid.
            _isValid = true;
            var handler = CreateHttpClientHandler(_config);

            // Relative ServicePath values from requests resolve against BaseAddress; passing false
            // means disposing this HttpClient does not dispose the handler.
            _httpClient = new HttpClient(handler, false) { BaseAddress = new Uri(url) };

            // A header that cannot be added is logged rather than thrown, so the client still
            // sends requests without it.
            _httpClient.DefaultRequestHeaders.Clear();
            var apiKey = _config.GetStringValue("api.api_key");
            if (!_httpClient.DefaultRequestHeaders.TryAddWithoutValidation("API-Key", apiKey))
            {
                Logging.LogError("Failed to add API-Key header to HttpClient.");
            }
            var username = _config.GetStringValue("api.user_name");
            var serviceKey = _config.GetStringValue("api.service_key");
            if (!_httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization",
                                                                           HttpUtil.CreateAuthKey(username, serviceKey)))
            {
                Logging.LogError("Failed to add Authorization header to HttpClient.");
            }

            try
            {
                // Records the baseline address for RecreateClientIfDnsChanged; a SocketException
                // is only logged and leaves the previous baseline in place.
                var dnsEntry = Dns.GetHostEntry(new Uri(url).DnsSafeHost);
                if (dnsEntry?.AddressList?.Length > 0)
                {
                    _currentTeamServerIp = dnsEntry.AddressList[0];
                }
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Logging.LogWarning("Could not get DNS for " + url + ".  Check that TeamServer is available");
                Logging.LogDebug($"DNS lookup error: {e}");
            }
        }

        private HttpClientHandler CreateHttpClientHandler(IConfig config)
        {
            var handler = CreateHandlerForRuntime(config);
            // With cookies off the handler keeps no cookie state between requests; the proxy is
            // set only when TeamServerProxy.Initialize returns true.
            handler.UseCookies = false;
            bool useProxy = TeamServerProxy.Initialize(_config);
            handler.UseProxy = useProxy;
            if (useProxy)
            {
                handler.Proxy = TeamServerProxy.WebProxy;
            }
            return handler;
        }

        private HttpClientHandler CreateHandlerForRuntime(IConfig config)
        {
            var cert = CertificateHelper.GetCertificate(config);
            // WebRequestHandler is the .NET Framework handler that exposes ClientCertificates and
            // ServerCertificateValidationCallback; a null certificate means none is attached.
            var webRequestHandler = new WebRequestHandler();
            if (cert != null)
            {
                webRequestHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                webRequestHandler.ClientCertificates.Add(cert);
            }
            // When this flag is set, the callback accepts every server certificate regardless of
            // the reported policy errors.
            if (config.GetBoolValue("api.certificate.ignore_cert_errors"))
            {
                webRequestHandler.ServerCertificateValidationCallback = (object e,
                                                                         X509Certificate i,
                                                                         X509Chain p,
                                                                         SslPolicyErrors s) => { return true; };
            }
            return webRequestHandler;
        }

        private void SetTlsVersion()
        {
            var tlsVersion = _config.GetStringValue("api.tls_versions");

            // A missing or empty value uses the default; otherwise the parsed value overwrites
            // ServicePointManager.SecurityProtocol for the whole process.
            if (string.IsNullOrEmpty(tlsVersion))
            {
                Logging.LogInfo("TLS Version not set in configuration. Using default: (Tls|Tls11|Tls12).");
                ServicePointManager.SecurityProtocol = DEFAULT_TLS_VERSION;
                return;
            }

            var tlsValue = GetSecurityProtocolFromConfigValue(tlsVersion);
            Logging.LogInfo($"TLS Version set to '{tlsValue}' from config value:'{tlsVersion}'.");
            ServicePointManager.SecurityProtocol = tlsValue;
        }

        public static SecurityProtocolType GetSecurityProtocolFromConfigValue(string tlsVersion)
        {
            // A null argument throws here, which is why SetTlsVersion screens out null and empty
            // first. Case is lowered and every space removed before matching, e.g. " (TLS | Tls11)
            // " becomes "(tls|tls11)" and maps to Tls|Tls11. Combined forms need the parentheses,
            // so "tls|tls11" falls through to the default.
            tlsVersion = tlsVersion.ToLower();
            tlsVersion = tlsVersion.Replace(" ", null);
            switch (tlsVersion)
            {
                // Bugfix: Don't allow Ssl3 - it is insecure, and may trip scans.
                // When in doubt use TLS.
                case "ssl3":
                    Logging.LogWarning("TLS Version set to invalid value (Ssl3). Using more secure default: (Tls|Tls11|Tls12).");
                    return DEFAULT_TLS_VERSION;
                case "tls":
                    return SecurityProtocolType.Tls;
                case "tls11":
                    return SecurityProtocolType.Tls11;
                case "tls12":
                    return SecurityProtocolType.Tls12;
                case "(tls|tls11)":
                    return SecurityProtocolType.Tls | SecurityProtocolType.Tls11;
                case "(tls11|tls12)":
                    return SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                case "(tls|tls11|tls12)":
                    return SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            // Any other value, such as "tls13" or the reversed "(tls12|tls11)", falls back to the
            // default.
            Logging.LogWarning($"TLS Version value '{tlsVersion}' in configuration is not valid. Using default: (Tls|Tls11|Tls12).");
            return DEFAULT_TLS_VERSION;
        }

        private void RecreateClientIfDnsChanged()
        {
            // Re-reads api.url on each tick, so a URL changed in config is the one looked up next
            // time.
            var url = _config.GetStringValue("api.url");
            var fqdn = new Uri(url).DnsSafeHost;
            IPHostEntry ipHostInfo = null;
            try
            {
                ipHostInfo = Dns.GetHostEntry(fqdn);
            }
            catch (System.Net.Sockets.SocketException e)
            {
                // Don't spam the log with "caught" DNS exceptions.
                Logging.LogDebug($"DNS lookup error: {e}");
                // On lookup failure the client is left as is, and the check runs again on the next
                // tick.
                return;
            }

            // Rebuilds only when a lookup returns at least one address and the first differs from
            // the baseline; e.g. if the initial lookup failed and the baseline is null, the next
            // successful lookup triggers a rebuild.
            if (ipHostInfo?.AddressList?.Length > 0 && !ipHostInfo.AddressList[0].Equals(_currentTeamServerIp))
            {
                Logging.LogAlways(LoggingLevel.Error, "TeamServer DNS change detected. Refreshing connection.");
                InitializeHttpClientFromConfig();
            }
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // The event arguments are ignored, so any config change rebuilds the client and
            // re-resolves DNS.
            InitializeHttpClientFromConfig();
        }

        /// <summary>
        /// Send synchronously, using the default cancellation token
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public TeamServerResponse Send(TeamServerBaseRequest request)
        {
            // Blocks the calling thread on Result; exceptions from SendAsync surface wrapped in an
            // AggregateException.
            return SendAsync(request).Result;
        }

        /// <summary>
        /// Send asynchronously, using the default cancellation token
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request)
        {
            return await SendAsync(request, _defaultCancellationTokenSource.Token);
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request,
                                                        CancellationToken connectionCancellationToken)
        {
            // Checked before the message is built, so an invalid configuration costs no header or
            // body work.
            if (!_isValid)
            {
                return FAILURE_RESPONSE;
            }

            // An unknown verb throws ArgumentOutOfRangeException here, outside the try block, so
            // it reaches the caller.
            var httpMethod = GetHttpMethod(request.HttpVerb);
            // The using disposes the message and its content once the response has been processed
            // or the send has failed.
            using (var httpRequest = new HttpRequestMessage(httpMethod, request.ServicePath))
            {
                AddHttpHeaders(request, httpRequest);

                // Returns the uncompressed body for logging even when the content sent is gzipped.
                var requestBody = AddRequestBody(request, httpRequest);

                try
                {
                    // A disposed client has a null _httpClient, so this returns FAILURE_RESPONSE
                    // before it is used.
                    if (_disposed)
                    {
                        return FAILURE_RESPONSE;
                    }

                    // A token that is already cancelled returns failure without sending anything.
                    if (connectionCancellationToken.IsCancellationRequested)
                    {
                        return FAILURE_RESPONSE;
                    }

                    var requestLogger = new RequestLogger(_logAdapter);

                    //Log things like headers, protocol, body, etc.
                    requestLogger.LogRequestInfo(httpRequest, _httpClient, requestBody);

                    TeamServerResponse tsResponse;
                    try
                    {
                        var teamServerBaseHttpResponse = await _httpClient.SendAsync(httpRequest, connectionCancellationToken);
                        // The request itself turns the raw response into the TeamServerResponse,
                        // so the status and content of the result depend on its
                        // ProcessHttpResponseAsync.
                        tsResponse = await request.ProcessHttpResponseAsync(TelrarioHttpResponseMessage.Create(teamServerBaseHttpResponse));

                        // Response logging runs only after successful processing; a cancelled send
                        // skips it.
                        requestLogger.LogResponse(request, httpRequest, teamServerBaseHttpResponse, tsResponse);
                    }
                    catch (TaskCanceledException)
                    {
                        tsResponse = FAILURE_RESPONSE;
                    }
                    catch (OperationCanceledException)
                    {
                        tsResponse = FAILURE_RESPONSE;
                    }

                    return tsResponse;
                }
                catch (AggregateException e)
                {
                    // Flatten returns a new AggregateException in which nested aggregates are
                    // unwrapped into a single level of inner exceptions.
                    throw e.Flatten();
                }
            }
        }

        private byte[] AddRequestBody(TeamServerBaseRequest request, HttpRequestMessage httpRequest)
        {
            var requestByteBody = request.GetRequestBody();

            // A null body leaves Content unset, so the request carries no body and no Content-type
            // header.
            if (requestByteBody == null)
            {
                return null;
            }

            // Only compress if we are over the compression limit
            if (requestByteBody.Length > COMPRESSION_LIMIT)
            {
                using (var output = new MemoryStream())
                {
                    // leaveOpen true keeps output usable after the GZipStream is disposed;
                    // disposal writes the gzip footer, so ToArray must run after this inner using
                    // ends.
                    using (var compressionStream = new GZipStream(output, CompressionMode.Compress, true))
                    {
                        compressionStream.Write(requestByteBody, 0, requestByteBody.Length);
                    }

                    httpRequest.Content = new ByteArrayContent(output.ToArray());
                }

                // Both the custom X-Telrario-Encoding header and the standard Content-Encoding
                // mark the body as gzip.
                httpRequest.Content.Headers.Add("X-Telrario-Encoding", "gzip");
                httpRequest.Content.Headers.ContentEncoding.Add("gzip");
            }
            else
            {
                httpRequest.Content = new ByteArrayContent(requestByteBody);
            }

            // The Content-type header is set for compressed and uncompressed content alike and
            // names the type of the original body.
            httpRequest.Content.Headers?.Add("Content-type", request.ContentType);

            return requestByteBody;
        }

        private void AddHttpHeaders(TeamServerBaseRequest request, HttpRequestMessage httpRequest)
        {
            // Added to every request, before the server and application headers.
            httpRequest.Headers.Add("X-Telrario-Agent", _agentVersionHeader);

            var requestServerInfo = request.Server;
            // Server and application headers are added only when those objects are set;
            // Application-Version is added only for a non-empty tag.
            if (requestServerInfo != null)
            {
                httpRequest.Headers.Add("Server-Type", requestServerInfo.ServerType);
                httpRequest.Headers.Add("Server-Path", requestServerInfo.ServerPath);
                httpRequest.Headers.Add("Server-Name", requestServerInfo.ServerName);
            }

            var requestApplicationInfo = request.Application;
            if (requestApplicationInfo != null)
            {
                httpRequest.Headers.Add("Application-Name", requestApplicationInfo.AppName);
                httpRequest.Headers.Add("Application-Path", requestApplicationInfo.VirtualPath);
                httpRequest.Headers.Add("Application-Language", _agentLanguage);
                if (!string.IsNullOrEmpty(requestApplicationInfo.VersionTag))
                {
                    httpRequest.Headers.Add("Application-Version", requestApplicationInfo.VersionTag);
                }
            }

            // Are you trying to add a new header below? STOP. Just add your new header at the end of the function
            // unless it doesn't apply to all the requests.

            if (request is TraceRequest)
            {
                // Only TraceRequest instances carry Report-Hash, the long from GetDataHash written
                // as a decimal string.
                httpRequest.Headers.Add("Report-Hash", request.GetDataHash().ToString());
            }
        }

        private HttpMethod GetHttpMethod(TeamServerBaseRequest.HttpRequestMethod httpRequestMethod)
        {
            HttpMethod httpMethod;
            switch (httpRequestMethod)
            {
                case TeamServerBaseRequest.HttpRequestMethod.Post:
                    httpMethod = HttpMethod.Post;
                    break;
                case TeamServerBaseRequest.HttpRequestMethod.Get:
                    httpMethod = HttpMethod.Get;
                    break;
                case TeamServerBaseRequest.HttpRequestMethod.Put:
                    httpMethod = HttpMethod.Put;
                    break;
                case TeamServerBaseRequest.HttpRequestMethod.Delete:
                    httpMethod = HttpMethod.Delete;
                    break;
                case TeamServerBaseRequest.HttpRequestMethod.Head:
                    httpMethod = HttpMethod.Head;
                    break;
                case TeamServerBaseRequest.HttpRequestMethod.Options:
                    httpMethod = HttpMethod.Options;
                    break;
                case TeamServerBaseRequest.HttpRequestMethod.Trace:
                    httpMethod = HttpMethod.Trace;
                    break;
                default:
                    // Any enum value without a case here throws instead of picking a method.
                    throw new ArgumentOutOfRangeException(nameof(httpRequestMethod), httpRequestMethod, null);
            }
            return httpMethod;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second call returns here, so Dispose is idempotent.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_httpClient != null)
                {
                    // The default token is cancelled before the client is disposed, so pending
                    // default sends see cancellation.
                    _defaultCancellationTokenSource.Cancel();
                    _httpClient.Dispose();
                    _httpClient = null;
                }

                // Stops the timer so no later DNS check rebuilds the client after disposal.
                _dnsCheckTimer?.Dispose();
            }

            _disposed = true;
        }
    }
}
