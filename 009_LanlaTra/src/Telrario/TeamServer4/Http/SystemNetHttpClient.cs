/*
 * Sends requests to a TeamServer and returns the converted responses. Each request becomes an
 * HttpRequestMessage with common headers and, for PUT and POST, a body that is gzipped when large;
 * it is logged, sent, and the reply is logged too. SetUpConnection builds the HttpClient from the
 * api.* configuration values: handler options, client certificate, proxy and default auth headers.
 * It runs at construction, on every config change, and when the periodic DNS check finds a
 * different first address. Those paths share the client, teamServerAddress and isValid fields.
 * Dispose cancels the shared token used by sends and stops the DNS runner.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.Requests;
using Telrario.TeamServer4.Responses;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Http
{
    public class SystemNetHttpClient : IHttpClient, IDisposable
    {
        /// <summary>
        /// Starting value of the result in SendAsync; it is replaced by the converted server
        /// response once the send completes.
        /// </summary>
        private static readonly TeamServerResponse EmptyResponse = new TeamServerResponse();
        /// <summary>
        /// Bodies longer than this many bytes are gzipped: a 3001-byte body is compressed, a
        /// 3000-byte body is sent as is.
        /// </summary>
        private const int CompressionThreshold = 3000;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly IConfiguration configuration;
        /// <summary>
        /// First address from the last successful DNS lookup. It stays null until a lookup
        /// succeeds, and IPAddress.Equals(null) is false, so the first successful refresh after
        /// that always rebuilds the connection.
        /// </summary>
        private IPAddress teamServerAddress;
        /// <summary>
        /// Swapped as a whole by SetUpConnection; each send uses whichever instance the field holds
        /// when it starts.
        /// </summary>
        private HttpClient client;
        private readonly string agentHeader; // Language + " " + Version
        private readonly string agentLanguage; // Language only
        private readonly ITeamServerRequestLog requestLog;
        private readonly IHttpClientHandlerProxyFactory handlerProxyFactory;
        private readonly IClientCertificateFactory clientCertificateFactory;
        private bool disposed;
        private readonly PeriodicActionRunner dnsRefreshRunner;
        /// <summary>
        /// Cleared only when api.url is not a well-formed absolute URI; the next setup with a good
        /// URL sets it back to true.
        /// </summary>
        private bool isValid = true;

        public SystemNetHttpClient(IConfiguration config,
                                   ITeamServerRequestLog logAdapter,
                                   IAgentLangUtil agentLangUtil,
                                   IHttpClientHandlerProxyFactory proxyFactory,
                                   IClientCertificateFactory certificateFactory)
        {
            configuration = config;
            requestLog = logAdapter;
            handlerProxyFactory = proxyFactory;
            clientCertificateFactory = certificateFactory;
            agentLanguage = agentLangUtil.GetAgentLanguage();
            agentHeader = $"{agentLanguage} {VersionUtil.CurrentVersion}";

            // Gives the field a value even if SetUpConnection returns early on a bad URL, in which
            // case this instance, with no base address or auth headers, remains the one used.
            client = new HttpClient();

            // ServicePointManager settings are process-wide, so this limit and the protocol chosen
            // next apply to every connection in the process, not just this client.
            ServicePointManager.DefaultConnectionLimit = 20;

            SetSecurityProtocol();

            SetUpConnection();

            // Its token is the default for SendAsync, and Dispose cancels it to abort sends that
            // use it.
            cancellationTokenSource = new CancellationTokenSource();

            // Any config change rebuilds the connection, whichever values changed.
            configuration.ConfigChanged += OnConfigChanged;

            // Runs RefreshConnectionIfNeeded on a 30-minute TimeSpan so host address changes are
            // picked up without a config change.
            dnsRefreshRunner = new PeriodicActionRunner(RefreshConnectionIfNeeded, TimeSpan.FromMinutes(30), true);

        }

        public bool IsValid()
        {
            return isValid;
        }

        private void SetUpConnection()
        {
            // On a bad URL the method returns before touching client, so the previous client keeps
            // serving requests.
            string url = configuration.GetStringValue("api.url");
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                isValid = false;
                Logging.LogError("Invalid URL specified for TeamServer:{0}", url);
                return;
            }

            // Passing false keeps the handler alive when this HttpClient is disposed.
            HttpClient httpClient = new HttpClient(CreateHttpClientHandler(), false)
            {
                BaseAddress = new Uri(url)
            };

            httpClient.DefaultRequestHeaders.Clear();

            string apiKey = configuration.GetStringValue("api.api_key");
            // Header failures are only logged; the client is still installed and requests go out
            // without that header.
            if (!httpClient.DefaultRequestHeaders.TryAddWithoutValidation("API-Key", apiKey))
            {
                Logging.LogError("Failed to add API-Key header to HttpClient.");
            }

            string user = configuration.GetStringValue("api.user_name");
            string serviceKey = configuration.GetStringValue("api.service_key");

            if (!httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", HttpUtil.CreateAuthKey(user, serviceKey)))
            {
                Logging.LogError("Failed to add Authorization header to HttpClient.");
            }

            // The client is swapped before the DNS lookup, so a lookup failure leaves the new
            // client in use and teamServerAddress unchanged.
            client = httpClient;
            isValid = true;

            try
            {
                // Only the first resolved address is kept for later comparison.
                IPHostEntry iPHostEntry = Dns.GetHostEntry(new Uri(url).DnsSafeHost);
                if (iPHostEntry.AddressList?.Length > 0)
                {
                    teamServerAddress = iPHostEntry.AddressList[0];
                }
            }
            catch (SocketException ex)
            {
                Logging.LogWarning("Could not get DNS for " + url + ".  Check that TeamServer is available.");
                Logging.LogDebug(() => $"DNS lookup error: {ex}");
            }
        }

        private HttpClientHandler CreateHttpClientHandler()
        {
            // With cookies off, no cookie container carries state between requests.
            var httpClientHandler = new HttpClientHandler()
            {
                UseCookies = false,
            };

            if (configuration.GetBoolValue("api.certificate.ignore_cert_errors"))
            {
                // With this option set, the callback returns true for every server certificate,
                // whatever the policy errors.
                httpClientHandler.ServerCertificateCustomValidationCallback = (message, serverCertificate, chain, sslPolicyErrors) =>
                {
                    return true;
                };
            }

            if (clientCertificateFactory.TryCreate(out X509Certificate certificate))
            {
                // Manual means only the certificates added here are offered to the server.
                httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                httpClientHandler.ClientCertificates.Add(certificate);
            }

            // support http proxy
            if (handlerProxyFactory.TryCreate(out WebProxy webProxy))
            {
                httpClientHandler.UseProxy = true;
                httpClientHandler.Proxy = webProxy;
            }

            return httpClientHandler;
        }


        /// <summary>
        /// An empty or null setting selects Tls|Tls11|Tls12; any other value is mapped by
        /// GetSecurityProtocolFromConfigValue.
        /// </summary>
        private void SetSecurityProtocol()
        {
            // When no TLS version is configured, use the default and log that it was empty
            string tlsVersion = configuration.GetStringValue("api.tls_versions");

            if (string.IsNullOrEmpty(tlsVersion))
            {
                Logging.LogInfo(() => "TLS Version not set in configuration. Using default: (Tls|Tls11|Tls12).");
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            else
            {
                var desiredProtocol = GetSecurityProtocolFromConfigValue(tlsVersion);
                Logging.LogInfo(() => $"TLS Version set to '{desiredProtocol}' from config value:'{tlsVersion}'.");
                ServicePointManager.SecurityProtocol = desiredProtocol;
            }
        }

        /// <summary>
        /// tlsVersion must be non-null, since ToLower is called on it. Only spaces are removed, so
        /// " (TLS | Tls11) " becomes "(tls|tls11)" and maps to Tls|Tls11. Combinations must follow
        /// the listed order: "(tls12|tls11)" matches nothing and falls to the default with a
        /// warning. "ssl3" also maps to the default.
        /// </summary>
        public static SecurityProtocolType GetSecurityProtocolFromConfigValue(string tlsVersion)
        {
            tlsVersion = tlsVersion.ToLower();

            // If excess spaces, remove all spaces
            tlsVersion = tlsVersion.Replace(" ", null);

            switch (tlsVersion)
            {
                case "ssl3":
                    Logging.LogWarning("TLS Version set to invalid value (Ssl3). " +
                                       "Using more secure default: (Tls|Tls11|Tls12).");
                    return SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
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
                    break;
            }

            // If invalid config value, log and return default
            Logging.LogWarning("TLS Version value '{0}' in configuration is not valid. Using default: (Tls|Tls11|Tls12).", tlsVersion);
            return SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        private void RefreshConnectionIfNeeded()
        {
            // api.url is read again on each run so the check follows config changes.
            string host = new Uri(configuration.GetStringValue("api.url")).DnsSafeHost;
            try
            {
                var latestHostEntry = Dns.GetHostEntry(host);
                if (latestHostEntry.AddressList?.Length > 0)
                {
                    var latestAddress = latestHostEntry.AddressList[0];
                    // Only the first address is compared, so a list with the same addresses in a
                    // different order also counts as a change.
                    if (!latestAddress.Equals(teamServerAddress))
                    {
                        Logging.LogInfo($"TeamServer DNS change detected. Refreshing connection. Previous address: {teamServerAddress}. New address: {latestAddress}.");
                        // SetUpConnection does its own lookup and stores the new address, so the
                        // next run compares against it.
                        SetUpConnection();
                    }
                }
            }
            catch (SocketException ex)
            {
                // A failed lookup is logged at debug level only and the check waits for the next
                // run.
                Logging.LogDebug(() => $"DNS lookup error: {ex}");
                return;
            }
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs args)
        {
            SetUpConnection();
        }

        #region Send Async

        public TeamServerResponse Send(TeamServerBaseRequest request)
        {
            // Blocks on the async call; a failure surfaces wrapped in an AggregateException, as
            // Task.Result does.
            return SendAsync(request).Result;
        }

        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request)
        {
            return await SendAsync(request, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Steps run in order: verb mapping, headers, then body. An unknown verb or a missing
        /// PUT/POST body throws before anything is logged or sent. ResponseContentRead makes the
        /// await return only after the content is buffered. ToTeamServerResponse then converts it,
        /// and the request and response messages are disposed once it has.
        /// </summary>
        public async Task<TeamServerResponse> SendAsync(TeamServerBaseRequest request, CancellationToken connectionCancellationToken)
        {
            TeamServerResponse response = EmptyResponse;

            // ServicePath is resolved against the client's BaseAddress.
            using (var httpRequest = new HttpRequestMessage(HttpMethod(request.HttpVerb), request.ServicePath))
            {
                /**
                 * ADD HEADERS - before content
                 */
                AddCommonHeaders(request, httpRequest);

                // Body required for Put and Post calls.
                byte[] bodyBytes = GetRequestBodyAndCompressIfNeeded(request, httpRequest);

                // The logger gets the uncompressed body, even for verbs that send none.
                using (RequestLogger requestLogger = new RequestLogger(requestLog, request, connectionCancellationToken, bodyBytes))
                {
                    requestLogger.LogRequest();

                    // The client field is read here, so a connection rebuilt during the send only
                    // affects later requests.
                    using (HttpResponseMessage httpResponse = await client.SendAsync(httpRequest, HttpCompletionOption.ResponseContentRead, connectionCancellationToken))
                    {
                        response = await httpResponse.ToTeamServerResponse(connectionCancellationToken);

                        requestLogger.LogResponse(response);
                    }
                }
            }

            return response;
        }

        #endregion Send Async

        #region Http Request Methods To Build Request Message

        private bool IsHttpWithRequestBody(TeamServerBaseRequest.HttpRequestMethod httpVerb)
        {
            // Only PUT and POST carry a body; for other verbs the body is still fetched and
            // returned but never attached.
            return httpVerb == TeamServerBaseRequest.HttpRequestMethod.Put ||
                   httpVerb == TeamServerBaseRequest.HttpRequestMethod.Post;
        }

        /// <summary>
        /// A 5000-byte POST body is gzipped and gets both Content-Encoding gzip and
        /// X-Telrario-Encoding gzip; a 2000-byte one is sent raw. Either way the original bytes are
        /// returned. PUT or POST with a null or empty body throws ArgumentException.
        /// </summary>
        private byte[] GetRequestBodyAndCompressIfNeeded(TeamServerBaseRequest request, HttpRequestMessage httpRequest)
        {
            byte[] body = request.GetRequestBody();

            if (IsHttpWithRequestBody(request.HttpVerb))
            {
                if (body == null || body.Length == 0)
                {
                    throw new ArgumentException("Request body null or empty. Request body required for requests to:" + request.ServicePath);
                }
                else
                {
                    if (body?.Length > CompressionThreshold)
                    {
                        using (var memory = new MemoryStream())
                        {
                            // leaveOpen is true so the MemoryStream survives the GZipStream's
                            // disposal. That disposal has to come before ToArray, because it
                            // flushes the final compressed block.
                            using (var gzip = new GZipStream(memory, CompressionMode.Compress, true))
                            {
                                gzip.Write(body, 0, body.Length);
                            }

                            httpRequest.Content = new ByteArrayContent(memory.ToArray());
                        }

                        httpRequest.Content.Headers.Add("X-Telrario-Encoding", "gzip");

                        httpRequest.Content.Headers.ContentEncoding.Add("gzip");
                    }
                    else
                    {
                        httpRequest.Content = new ByteArrayContent(body);
                    }

                    if (httpRequest.Content.Headers != null)
                    {
                        httpRequest.Content.Headers.Add("Content-type", request.ContentType);
                    }
                }
            }

            return body;
        }

        private void AddCommonHeaders(TeamServerBaseRequest request, HttpRequestMessage httpRequest)
        {
            // The agent header and Application-Language are sent as plain text; the server,
            // application and version values are Base64-encoded.
            httpRequest.Headers.Add("X-Telrario-Agent", agentHeader);

            var requestServerInfo = request.Server;
            // If the server is null, all following will be null
            if (requestServerInfo != null)
            {
                // Headers.Add validates names and values; Base64 output keeps arbitrary path and
                // name text within allowed header characters.
                httpRequest.Headers.Add("Server-Type", EncodingUtil.Base64Encode(requestServerInfo.ServerType));
                httpRequest.Headers.Add("Server-Path", EncodingUtil.Base64Encode(requestServerInfo.ServerPath));
                httpRequest.Headers.Add("Server-Name", EncodingUtil.Base64Encode(requestServerInfo.ServerName));
            }

            var requestApplicationInfo = request.Application;
            // If the application is null, all following will be null
            if (requestApplicationInfo != null)
            {
                httpRequest.Headers.Add("Application-Name", EncodingUtil.Base64Encode(requestApplicationInfo.AppName));
                httpRequest.Headers.Add("Application-Path", EncodingUtil.Base64Encode(requestApplicationInfo.VirtualPath));
                httpRequest.Headers.Add("Application-Language", agentLanguage);
                // Application-Version is omitted when VersionTag is null or empty.
                if (!string.IsNullOrEmpty(requestApplicationInfo.VersionTag))
                {
                    httpRequest.Headers.Add("Application-Version", EncodingUtil.Base64Encode(requestApplicationInfo.VersionTag));
                }
            }

            if (request is TraceRequest)
            {
                // Only TraceRequest instances carry the data hash, as its ToString text.
                httpRequest.Headers.Add("Report-Hash", request.GetDataHash().ToString());
            }

            // added to ALL requests
            httpRequest.Headers.Add("X-Telrario-Header-Encoding", "Base64");
        }

        /// <summary>
        /// Maps the request's verb enum to an HttpMethod; any value outside the seven cases throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private HttpMethod HttpMethod(TeamServerBaseRequest.HttpRequestMethod httpRequestMethod)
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

        #endregion Http Request Methods To Build Request Message

        #region Dispose Implementation

        public void Dispose()
        {
            Dispose(true);
            // insures removal from Finilization Queue
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls no-ops. Cancel comes before client disposal so
        /// sends using the instance token stop first. Sends given their own token are not cancelled
        /// here. Handlers created with disposeHandler false are not disposed by client.Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed) return;

            if (disposing)
            {
                if (client != null)
                {
                    cancellationTokenSource.Cancel();
                    client.Dispose();
                    client = null;
                }

                dnsRefreshRunner?.Dispose();
            }

            disposed = true;
        }

        #endregion Dispose Implementation
    }
}
