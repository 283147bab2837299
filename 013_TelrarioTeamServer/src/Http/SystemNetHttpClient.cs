/*
 * Sends team-server requests through one HttpClient whose handler, default headers and TLS bypass
 * are rebuilt from configuration. The constructor sets process-wide ServicePointManager values,
 * builds the first client and then subscribes to configuration changes. Config changes and DNS
 * watcher events both rerun InitializeHttpClientFromConfig, which swaps in a new client and a new
 * watcher. SendAsync maps the verb, adds headers, attaches the body (gzipped when large), logs the
 * request and hands the response to the request's own processing. An invalid base URL or a
 * cancellation returns the shared FailedResponse instead of throwing.
 */
namespace Telrario.TeamServer.Http
{
    using Logs;
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using Common.Configurations;
    using Common.Logs;
    using Common.TeamServer;
    using Common.Utilities;
    using DnsWatching;
    using Requests;

    public class SystemNetHttpClient : IHttpClient, IDisposable
    {
        // NET framework has compression buffer of 16kb, however this is the suggested max size for an http request body.
        private const int CompressionLimit = 3000;

        /// <summary>
        /// One shared instance is returned for every invalid or cancelled send, so any change made
        /// to it would show up in all later failures.
        /// </summary>
        private static readonly TeamServerResponse FailedResponse = new TeamServerResponse();
        private readonly IConfiguration _config;
        private readonly ITeamServerRequestLog _logAdapter;
        private readonly IHttpClientHandlerProxyFactory _proxyFactory;
        private readonly IClientCertificateFactory _certificateFactory;
        private readonly ServerCertificateValidationFactory _certificateValidationFactory;
        private readonly DnsWatcherFactory _dnsWatcherFactory;

        /// <summary>
        /// The language of the agent.
        /// </summary>
        private readonly string _agentLanguage;

        /// <summary>
        /// The information to put in the x-telrario-agent header
        /// </summary>
        private readonly string _agentVersionHeader;

        /// <summary>
        /// Replaced wholesale on each reinitialization instead of being reconfigured in place.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Set by each initialization; a bad api.url makes it false even if an earlier client
        /// exists, and sends stop until a valid URL is configured.
        /// </summary>
        private bool _isValid = true;
        /// <summary>
        /// Used by the overload without a token; Dispose cancels it so pending default sends end
        /// with FailedResponse.
        /// </summary>
        private readonly CancellationTokenSource _defaultCancellationTokenSource;
        private IDnsWatcher _watcher;
        /// <summary>
        /// Kept so that exactly this delegate can be detached from the process-wide callback when
        /// the setting is turned off.
        /// </summary>
        private RemoteCertificateValidationCallback _ignoreCertCallback;

        public SystemNetHttpClient(
            IConfiguration config,
            ITeamServerRequestLog logAdapter,
            IHttpClientHandlerProxyFactory proxyFactory,
            IClientCertificateFactory certificateFactory,
            ServerCertificateValidationFactory certificateValidationFactory,
            DnsWatcherFactory dnsWatcherFactory,
            IAgentLangUtil agentLangUtil)
        {
            _config = config;
            _logAdapter = logAdapter;
            _proxyFactory = proxyFactory;
            _certificateFactory = certificateFactory;
            _certificateValidationFactory = certificateValidationFactory;
            _dnsWatcherFactory = dnsWatcherFactory;
            _agentLanguage = agentLangUtil.GetAgentLanguage();
            _agentVersionHeader = $"{_agentLanguage} {VersionUtil.CurrentVersion}";

            _defaultCancellationTokenSource = new CancellationTokenSource();

            // A process-wide setting for ServicePoint-based connections, not limited to this
            // client.
            ServicePointManager.DefaultConnectionLimit = 20;

            // Runs once, before the first client exists; later tls_versions changes are not
            // applied, because ConfigChanged only reruns client initialization.
            SetTlsVersion();
            InitializeHttpClientFromConfig();
            // Subscribed after the first initialization, so a change event cannot reach a
            // half-built instance.
            _config.ConfigChanged += ConfigChanged;
        }

        public bool IsValid()
        {
            return _isValid;
        }

        private void InitializeHttpClientFromConfig()
        {
            var teamServerUrl = _config.GetStringValue("api.url");
            // Requires an absolute URL; a bare host name with no scheme fails here and leaves the
            // previous client in place.
            if (!Uri.IsWellFormedUriString(teamServerUrl, UriKind.Absolute))
            {
                _isValid = false;
                Logging.LogError("Invalid URL specified for Telrario:{0}", teamServerUrl);
                return;
            }

            _isValid = true;

            if (_config.GetBoolValue("api.certificate.ignore_cert_errors"))
            {
                // The platform of the agent and the version of the .NET framework dictate how it's best to handle
                // bypassing TLS validation errors.

                // Agents for the .NET platform (not .NET Core) use .NET Framework version 4.0 or greater, but generally
                // don't specify a particular version number in the project file. Thus the newest, best version of .NET
                // that's available is used.

                // For apps built using .NET Framework prior to 4.7.2, consumers must add or modify the
                // ServicePointManager.ServerCertificateValidationCallback property in code, as below. This will
                // intercept TLS errors thrown by the underlying network layers and still allow the TLS handshake to
                // complete even though an error was detected. This does have the drawback, however, that because TLS
                // handshakes are generally done once per connection rather than on each request, an HTTP client
                // maintaining persistent connections will not pick up changes to the setting until the connection
                // pool is recreated. This will usually only be an issue for legacy applications; for applications
                // using .NET Framework 4.7.2+, this security issue was fixed and the behavior was changed to apply
                // the setting on every request.

                // See also:
                // https://docs.microsoft.com/en-us/dotnet/framework/network-programming/tls#certificate-validation
                // https://docs.microsoft.com/en-us/dotnet/framework/network-programming/network-changes-in-version-4-5-2

                // Agents for the .NET Core platform, however, use .NET Core 3.0, which has the functionality to
                // programmatically bypass TLS validation errors even in legacy apps. This is done with HttpClient
                // objects by setting the HttpClient.ServerCertificateCustomValidationCallback property, which can
                // be set in the HttpClientHandler object used to create the HttpClient.
                // See : https://docs.microsoft.com/en-us/dotnet/api/system.net.http.httpclienthandler.servercertificatecustomvalidationcallback 
                // The callback is process-wide, so only requests to the configured server have their TLS errors
                // bypassed; every other request keeps the platform's default validation result.
                var teamServerHost = new Uri(teamServerUrl).Host;
                // Captures the host at initialization time. Handshakes without errors always pass,
                // and errors are accepted only for HttpWebRequest senders whose host matches the
                // configured one, ignoring case.
                _ignoreCertCallback = (obj, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None ||
                    (obj is HttpWebRequest webRequest &&
                     webRequest.RequestUri != null &&
                     string.Equals(webRequest.RequestUri.Host, teamServerHost, StringComparison.OrdinalIgnoreCase));
                // Plain assignment replaces whatever process-wide callback was set before.
                ServicePointManager.ServerCertificateValidationCallback = _ignoreCertCallback;
            }
            else if (_ignoreCertCallback != null)
            {
                // The -= only removes this delegate, leaving any other callbacks combined into the
                // property.
                ServicePointManager.ServerCertificateValidationCallback -= _ignoreCertCallback;
                _ignoreCertCallback = null;
            }

            // A fresh handler is created each time, so certificate, proxy and validation settings
            // are re-read on every reinitialization.
            var httpClient = new HttpClient(CreateHttpClientHandler(), disposeHandler: false) // disposeHandler=false so we can recreate the client later
            {
                BaseAddress = new Uri(teamServerUrl)
            };
            httpClient.DefaultRequestHeaders.Clear();
            var apiKey = _config.GetStringValue("api.api_key");
            // TryAddWithoutValidation skips header format checks; a false result is only logged,
            // and the client is still used without that header.
            if (!httpClient.DefaultRequestHeaders.TryAddWithoutValidation("API-Key", apiKey))
            {
                Logging.LogError("Failed to add API-Key header to HttpClient.");
            }

            var userName = _config.GetStringValue("api.user_name");
            var serviceKey = _config.GetStringValue("api.service_key");

            // The Authorization value is built by HttpUtil from the configured user name and
            // service key.
            if (!httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", HttpUtil.CreateAuthKey(userName, serviceKey)))
            {
                Logging.LogError("Failed to add Authorization header to HttpClient.");
            }

            // Published only after its headers are set, so a sender reading the field always gets
            // a fully configured client.
            _httpClient = httpClient;

            // The watcher follows the current URL, and its change events call back into this
            // method.
            _watcher = RecreateWatcher(teamServerUrl, _watcher);
        }

        private HttpClientHandler CreateHttpClientHandler()
        {
            var handler = new HttpClientHandler()
            {
                // Disable cookie storage for individual connections or HttpClients.
                UseCookies = false
            };

            // Handle certificate validation, whether custom validation callback or included certificates for HTTPS authentication.
            if (_certificateFactory.TryCreate(out X509Certificate certificate))
            {
                // Manual mode makes the handler send only the certificates added to
                // ClientCertificates instead of choosing one itself.
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.ClientCertificates.Add(certificate);
            }

            // Handle proxy server configuration.
            if (_proxyFactory.TryCreate(out WebProxy proxy))
            {
                handler.UseProxy = true;
                handler.Proxy = proxy;
            }

            // A null callback from the factory leaves the handler's default validation in place.
            handler.ServerCertificateCustomValidationCallback =
                _certificateValidationFactory.Create();

            return handler;
        }

        private void SetTlsVersion()
        {
            var tlsVersion = _config.GetStringValue("api.tls_versions");
            if (string.IsNullOrEmpty(tlsVersion))
            {
                Logging.LogDebug(
                    () => "TLS Version not set in configuration. Using default: (Tls|Tls11|Tls12).");
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                       SecurityProtocolType.Tls11 |
                                                       SecurityProtocolType.Tls12;
                return;
            }

            var securityProtocol = GetSecurityProtocolFromConfigValue(tlsVersion);
            Logging.LogInfo(
                () => $"TLS Version set to '{securityProtocol}' from config value:'{tlsVersion}'.");
            // A process-wide setting that affects every ServicePointManager-based connection in
            // the process.
            ServicePointManager.SecurityProtocol = securityProtocol;
        }

        /// <summary>
        /// The value must not be null. It is lower-cased and stripped of spaces, so "(Tls | Tls11 |
        /// Tls12)" matches "(tls|tls11|tls12)", while "(tls12|tls11)" falls to the default because
        /// order matters.
        /// </summary>
        public static SecurityProtocolType GetSecurityProtocolFromConfigValue(string tlsVersion)
        {
            tlsVersion = tlsVersion.ToLower();
            tlsVersion = tlsVersion.Replace(" ", null);

            switch (tlsVersion)
            {
                // Ssl3 is never honored; it maps to the same Tls|Tls11|Tls12 set as an unknown
                // value.
                case "ssl3":
                    Logging.LogWarning(
                        "TLS Version set to invalid value (Ssl3). Using more secure default: (Tls|Tls11|Tls12).");
                    return SecurityProtocolType.Tls |
                           SecurityProtocolType.Tls11 |
                           SecurityProtocolType.Tls12;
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
                default:
                    Logging.LogWarning(
                        "TLS Version value '{0}' in configuration is not valid. Using default: (Tls|Tls11|Tls12).",
                        tlsVersion);
                    return SecurityProtocolType.Tls |
                           SecurityProtocolType.Tls11 |
                           SecurityProtocolType.Tls12;
            }
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Rebuilds the client, certificate callback and watcher, but not the TLS protocol set
            // or the connection limit.
            InitializeHttpClientFromConfig();
        }

        public TeamServerResponse Send(TeamServerBaseRequest request)
        {
            // Blocks the caller on the async path; exceptions arrive wrapped in an
            // AggregateException through Result.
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
            // Checked first, so an invalid URL costs no request building or logging.
            if (!_isValid)
            {
                return FailedResponse;
            }

            // Captured once, so logging and sending use the same client even if a reinitialization
            // replaces _httpClient meanwhile.
            var client = _httpClient;
            var method = GetHttpMethod(request.HttpVerb);
            using (var httpRequest = new HttpRequestMessage(method, request.ServicePath))
            {
                AddHttpHeaders(request, httpRequest);

                // May throw ArgumentException for PUT or POST without a body; that escapes
                // SendAsync, since only cancellations are caught below. It returns the
                // uncompressed bytes for logging.
                var requestBody = AddRequestBody(request, httpRequest);

                // Checked after the message is built but before logging, so a cancelled request is
                // neither logged nor sent.
                if (connectionCancellationToken.IsCancellationRequested)
                {
                    return FailedResponse;
                }

                var requestLogger = new RequestLogger(_logAdapter, client, _config);
                requestLogger.LogRequestInfo(httpRequest, requestBody);

                try
                {
                    // A non-success status does not throw; the request's ProcessHttpResponseAsync
                    // decides what it means.
                    var httpResponse = await client.SendAsync(httpRequest, connectionCancellationToken);
                    var processed =
                        await request.ProcessHttpResponseAsync(TelrarioHttpResponseMessage.Create(httpResponse));
                    requestLogger.LogResponse(request, httpRequest, requestBody, httpResponse, processed);
                    return processed;
                }
                catch (Exception ex) when (ex is TaskCanceledException || ex is OperationCanceledException)
                {
                    // Only cancellation becomes FailedResponse; network and response-processing
                    // errors propagate to the caller.
                    return FailedResponse;
                }
            }
        }

        /// <summary>
        /// Only PUT and POST must carry a body; other verbs still send one if the request supplies
        /// it.
        /// </summary>
        private static bool IsBodyRequired(TeamServerBaseRequest.HttpRequestMethod verb)
        {
            return verb == TeamServerBaseRequest.HttpRequestMethod.Put ||
                   verb == TeamServerBaseRequest.HttpRequestMethod.Post;
        }

        private static byte[] AddRequestBody(TeamServerBaseRequest request, HttpRequestMessage httpRequest)
        {
            var requestBody = request.GetRequestBody();

            if (IsBodyRequired(request.HttpVerb))
            {
                if (requestBody == null || requestBody.Length == 0)
                {
                    throw new ArgumentException(
                        $"Request body null or empty. Request body required for requests to:{request.ServicePath}");
                }
            }

            if (requestBody == null)
            {
                return null;
            }

            // A 5000-byte body exceeds 3000 and is gzipped; a body of exactly 3000 bytes is sent
            // as is.
            if (requestBody.Length > CompressionLimit)
            {
                using (var bodyStream = new MemoryStream())
                {
                    // leaveOpen keeps bodyStream readable after the gzip stream is disposed. That
                    // disposal writes the final compressed block, so ToArray must come after this
                    // inner using.
                    using (var gzipStream = new GZipStream(bodyStream, CompressionMode.Compress, true))
                    {
                        gzipStream.Write(requestBody, 0, requestBody.Length);
                    }

                    httpRequest.Content = new ByteArrayContent(bodyStream.ToArray());
                }

                // compression header
                httpRequest.Content.Headers.Add("X-Telrario-Encoding", "gzip");

                // standard gzip header
                httpRequest.Content.Headers.ContentEncoding.Add("gzip");
            }
            else
            {
                httpRequest.Content = new ByteArrayContent(requestBody);
            }

            // The request's own bytes are returned, never the compressed ones, so the logger sees
            // the uncompressed body.
            httpRequest.Content.Headers?.Add("Content-type", request.ContentType);
            return requestBody;
        }

        private void AddHttpHeaders(ITeamServerRequest request, HttpRequestMessage httpRequest)
        {
            httpRequest.Headers.Add("X-Telrario-Agent", _agentVersionHeader);

            var serverInfo = request.Server;
            if (serverInfo != null)
            {
                // Server and application values are Base64-encoded, as the final
                // X-Telrario-Header-Encoding header announces. The agent, language and report-hash
                // values are sent as plain text.
                httpRequest.Headers.Add("Server-Type", EncodingUtil.Base64Encode(serverInfo.ServerType));
                httpRequest.Headers.Add("Server-Path", EncodingUtil.Base64Encode(serverInfo.ServerPath));
                httpRequest.Headers.Add("Server-Name", EncodingUtil.Base64Encode(serverInfo.ServerName));
            }

            var appInfo = request.Application;
            if (appInfo != null)
            {
                httpRequest.Headers.Add("Application-Name", EncodingUtil.Base64Encode(appInfo.AppName));
                httpRequest.Headers.Add("Application-Path", EncodingUtil.Base64Encode(appInfo.VirtualPath));
                httpRequest.Headers.Add("Application-Language", _agentLanguage);

                // Omitted entirely when the version tag is null or empty.
                if (!string.IsNullOrEmpty(appInfo.VersionTag))
                {
                    httpRequest.Headers.Add("Application-Version", EncodingUtil.Base64Encode(appInfo.VersionTag));
                }
            }

            if (request is TraceRequest)
            {
                // Only TraceRequest instances carry the data hash header.
                httpRequest.Headers.Add("Report-Hash", request.GetDataHash().ToString());
            }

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
            }

            // Any verb without a case above, including undefined numeric values, ends here.
            throw new ArgumentOutOfRangeException(nameof(httpRequestMethod), httpRequestMethod, null);
        }

        private void WatcherOnChanged(object sender, EventArgs e)
        {
            InitializeHttpClientFromConfig();
        }

        /// <summary>
        /// Unhooks the old watcher before disposing it so it no longer triggers reinitialization.
        /// The new watcher is subscribed before Start so no change is missed.
        /// </summary>
        private IDnsWatcher RecreateWatcher(string url, IDnsWatcher oldWatcher)
        {
            if (oldWatcher != null)
            {
                oldWatcher.Changed -= WatcherOnChanged;
                oldWatcher.Dispose();
            }

            var newWatcher = _dnsWatcherFactory.CreateFor(new Uri(url));
            newWatcher.Changed += WatcherOnChanged;
            newWatcher.Start();
            return newWatcher;
        }

        /// <summary>
        /// Unsubscribes from config first so no reinitialization runs during teardown, then cancels
        /// default sends and disposes the watcher and the current client.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= ConfigChanged;
            _defaultCancellationTokenSource.Cancel();
            if (_watcher != null)
            {
                _watcher.Changed -= WatcherOnChanged;
                _watcher.Dispose();
            }
            _httpClient?.Dispose();
        }
    }
}
