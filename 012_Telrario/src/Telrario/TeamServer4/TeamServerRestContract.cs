/*
 * Sends observed-route reports to TeamServer over an HttpClient built from configuration. The
 * constructor subscribes to config changes and builds the client, and certificate changes later
 * replace the client field while each request works on a local copy of it. Building reads the API
 * URL, attaches a client certificate when one is configured, and yields null for a malformed URL,
 * which makes later posts throw. A post adds credential headers, sends the body as UTF-8 JSON,
 * logs the request and the response with a success or failure status, and returns the response.
 */
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using Telrario.TeamServer4.Http;
using Telrario.TeamServer;
using Telrario.TeamServer.Logs;
using Telrario.TeamServer.Clients.TeamServer.Models;
using DalteNo.Logs;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Telrario.TeamServer4
{
    public partial class TeamServerRestContract : ITeamServerRestContract
    {
        /// <summary>
        /// Source of api.url and the certificate settings; its ConfigChanged event drives client
        /// rebuilds.
        /// </summary>
        private readonly IConfig mConfig;
        private readonly ITeamServerRequestLog mLog;
        /// <summary>
        /// Replaced as a whole rather than changed in place, so a request already holding the old
        /// instance finishes on it; null while the configured URL is invalid.
        /// </summary>
        private HttpClient mHttpClient;
       
        public TeamServerRestContract(IConfig config, ITeamServerRequestLog teamServerLog)
        {
            mConfig = config;
            mConfig.ConfigChanged += mConfig_ConfigChanged;
            mLog = teamServerLog;
     
            mHttpClient = CreateHttpClient();
        }

        #region Public Methods

        public async Task<HttpResponseMessage> PostObservedRouteAsync(string serverHostName, string serverPath, string serverType, string appLanguage, string appName, string appPath, string apiKey, string authorization, string userAgent, ObservedRoute body)
        {
            // Perform all operations on a local variable, not on the field replaced by config changes
            HttpClient httpClient = mHttpClient;
            // Null means CreateHttpClient rejected api.url, either at construction or at the last
            // certificate change.
            if (httpClient == null)
            {
                throw new InvalidOperationException("The " + nameof(HttpClient) + " used to communicate with TeamServer is null.");
            }

            // The relative path resolves against the base address, so routes/... lands under
            // .../Telrario/agents/v1.0/; the using disposes only the request, not the returned
            // response.
            using (HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Post, $"routes/{serverHostName}/{serverPath}/{serverType}/{appLanguage}/{appName}/{appPath}/observed"))
            {
                // Header failures are logged, not thrown, so the request is still sent without the
                // missing header.
                PostRequestAddHeaders(httpRequest, apiKey, authorization, userAgent);

                // Serialize the observed route body
                var requestBody = JsonConvert.SerializeObject(body);
                httpRequest.Content = new StringContent(requestBody,
                                                        Encoding.UTF8,
                                                        "application/json");

                RequestLogger requestLogger = new RequestLogger(mLog, httpClient, false);
                requestLogger.LogRequestInfo(httpRequest, Encoding.UTF8.GetBytes(requestBody));

                // Send request to TeamServer as JSON
                var response = await httpClient.SendAsync(httpRequest).ConfigureAwait(false);

                // Non-success codes do not throw: a 404 is logged as Failure and still returned,
                // and the caller owns and disposes the response.
                requestLogger.LogResponse(null, httpRequest, Encoding.UTF8.GetBytes(requestBody), response,
                    new TeamServerResponse { Status = response.IsSuccessStatusCode ? ResponseStatus.Success : ResponseStatus.Failure });

                return response;
            }
        }

        #endregion Public Methods

        #region Private Methods

        private void mConfig_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only keys under the api.certificate. prefix trigger a rebuild; an api.url change
            // alone keeps the current client.
            if (e.ChangedValueKeys.Any(s => s.StartsWith("api.certificate.")))
            {
                mHttpClient = CreateHttpClient();
            }
        }

        /// <summary>
        /// Create an HttpClient instance to make requests to the remote TeamServer.
        /// </summary>
        /// <returns>an HttpClient for restful communication with TeamServer</returns>
        private HttpClient CreateHttpClient()
        {
            string teamServerApiBaseUrl = mConfig.GetStringValue("api.url");

            // Returning null instead of throwing lets construction and config events complete; the
            // failure surfaces only when a post is attempted.
            if (!Uri.IsWellFormedUriString(teamServerApiBaseUrl, UriKind.Absolute))
            {
                Logging.LogError("Invalid URL specified for TeamServer: {0}", teamServerApiBaseUrl);
                return null;
            }
            HttpClientHandler handler = GetClientCertificateHandler();
            HttpClient httpClient = handler != null ? new HttpClient(handler) : new HttpClient();
            httpClient.BaseAddress = new Uri(new Uri(mConfig.GetStringValue("api.url")), "Telrario/agents/v1.0/");
            httpClient.DefaultRequestHeaders.Clear();

            return httpClient;
        }

        /// <summary>
        /// Create an HttpClient WebRequestHandler within which we add the client certificate given to us in the configuration properties.
        /// </summary>
        /// <returns>a WebRequestHandler for HTTP interactions with an optional client certificate specified via TeamServer integration</returns>
        private HttpClientHandler GetClientCertificateHandler()
        {
            var clientCertificate = CertificateHelper.GetCertificate(mConfig);
            if (clientCertificate == null)
            {
                // Null tells CreateHttpClient to fall back to a default HttpClient.
                return null;
            }

            // Manual mode makes the handler present the certificates in ClientCertificates instead
            // of choosing one automatically.
            HttpClientHandler handler = new WebRequestHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ClientCertificates = { clientCertificate }
            };
            return handler;
        }

        private static void PostRequestAddHeaders(HttpRequestMessage httpRequest, string apiKey, string authorization, string userAgent)
        {
            if (!httpRequest.Headers.TryAddWithoutValidation("API-Key", apiKey))
            {
                Logging.LogError("Failed to add API-Key header to HttpClient.");
            }
            if (!httpRequest.Headers.TryAddWithoutValidation("Authorization", authorization))
            {
                Logging.LogError("Failed to add Authorization header to HttpClient.");
            }
            // TryParseAdd returns false on a malformed value rather than throwing.
            if (!httpRequest.Headers.UserAgent.TryParseAdd(userAgent))
            {
                Logging.LogError("Failed to add User-Agent header to HttpClient.");
            }
        }

        /// <summary>
        /// Same headers as PostRequestAddHeaders, but a malformed User-Agent makes ParseAdd throw
        /// FormatException instead of being logged.
        /// </summary>
        private void AddHeaders(HttpRequestMessage httpRequest, string apiKey, string authorization, string userAgent)
        {
            if (!httpRequest.Headers.TryAddWithoutValidation("API-Key", apiKey))
            {
                Logging.LogError("TeamServerRestClient failed to add API-Key header to HttpClient.");
            }

            if (!httpRequest.Headers.TryAddWithoutValidation("Authorization", authorization))
            {
                Logging.LogError("TeamServerRestClient failed to add Authorization header to HttpClient.");
            }

            httpRequest.Headers.UserAgent.ParseAdd(userAgent);
        }

        /// <summary>
        /// Decodes URL-safe base64 text to a UTF-8 string, returning false instead of throwing on
        /// empty or undecodable input.
        /// </summary>
        private static bool TryBase64Decode(string s, out string decodedString)
        {
            if (string.IsNullOrEmpty(s))
            {
                decodedString = null;
                return false;
            }

            string unsafeBase64Padding;
            // Unpadded input is padded by its length remainder, e.g. 7 characters leaves 3 and
            // gets one '='; a remainder of 1 can never be valid base64, so it fails at once.
            switch (s.Length % 4)
            {
                case 0:
                    unsafeBase64Padding = "";
                    break;
                case 2:
                    unsafeBase64Padding = "==";
                    break;
                case 3:
                    unsafeBase64Padding = "=";
                    break;
                default:
                    decodedString = null;
                    return false;
            }

            // Maps the URL-safe alphabet back to standard base64 before decoding.
            var unsafeBase64 = s.Replace('-', '+').Replace('_', '/') + unsafeBase64Padding;
            try
            {
                var decodedBytes = Convert.FromBase64String(unsafeBase64);
                decodedString = Encoding.UTF8.GetString(decodedBytes);
                return true;
            }
            catch
            {
                decodedString = null;
                return false;
            }
        }

        #endregion Private Methods
    }
}
