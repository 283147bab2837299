/*
 * Creates HttpClients for the server and reads the current configuration on every call. Each
 * client sends requests through a RequestLoggingHandler, which wraps an HttpClientHandler that may
 * have a proxy and a client certificate. A change to api.url, or to any key under
 * api.certificate., raises HttpClientUpdated, which TeamServerClientFactory passes on as
 * TeamServerClientUpdated.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using Telrario.TeamServer4.Http;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.RestEase;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace Telrario.TeamServer4.Clients.TeamServer
{
    /// <summary>
    /// Builds HttpClients rooted at the configured server URL, and raises HttpClientUpdated when
    /// api.url or any api.certificate.* setting changes.
    /// </summary>
    public class TeamServerHttpClientFactory : ITeamServerHttpClientFactory
    {
        private readonly DalteNo.Configurations.IConfiguration _config;
        private readonly Telrario.TeamServer4.Http.IHttpClientHandlerProxyFactory _proxyFactory;
        private readonly Telrario.TeamServer4.Http.IClientCertificateFactory _certificateFactory;
        private readonly Telrario.TeamServer4.Logs.ITeamServerRequestLog _requestLog;

        public event HttpClientUpdated HttpClientUpdated;

        public TeamServerHttpClientFactory(DalteNo.Configurations.IConfiguration config,
            Telrario.TeamServer4.Http.IHttpClientHandlerProxyFactory proxyFactory,
            Telrario.TeamServer4.Http.IClientCertificateFactory certificateFactory,
            Telrario.TeamServer4.Logs.ITeamServerRequestLog logAdapter)
        {
            _config = config;
            _proxyFactory = proxyFactory;
            _certificateFactory = certificateFactory;
            _requestLog = logAdapter;
            _config.ConfigChanged += OnConfigChanged;
        }

        public HttpClient CreateHttpClient()
        {
            string url = _config.GetStringValue("api.url");
            // A missing or relative api.url is logged and gives null rather than an exception, so
            // callers must deal with a null client.
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                Logging.LogError("Invalid URL specified for TeamServer: {0}", url);
                return null;
            }
            HttpClient client = new HttpClient(new RequestLoggingHandler(CreateHandler(), _requestLog, _config))
            {
                // Relative resolution keeps the base path only up to its last slash: a base ending
                // in /x gives host/Telrario/, while one ending in /x/ gives host/x/Telrario/.
                BaseAddress = new Uri(new Uri(url), "Telrario/")
            };
            // The client starts with no default request headers, so each header must be set on the
            // request itself.
            client.DefaultRequestHeaders.Clear();
            return client;
        }

        private HttpClientHandler CreateHandler()
        {
            // Cookies are not kept between requests, and 3xx responses are handed back to the
            // caller instead of being followed.
            HttpClientHandler handler = new HttpClientHandler
            {
                UseCookies = false,
                AllowAutoRedirect = false
            };
            System.Net.WebProxy proxy;
            // A proxy is set only when the proxy factory returns one; otherwise the handler keeps
            // its default proxy behaviour.
            if (_proxyFactory.TryCreate(out proxy))
            {
                handler.UseProxy = true;
                handler.Proxy = proxy;
            }
            X509Certificate certificate;
            // The handler sends the certificates in ClientCertificates only in Manual mode; with
            // no certificate it keeps its default option.
            if (_certificateFactory.TryCreate(out certificate))
            {
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.ClientCertificates.Add(certificate);
            }
            return handler;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs args)
        {
            // api.url, or by prefix any key under api.certificate., raises the event.
            if (args.ChangedValueKeys.Any(key => key == "api.url" || key.StartsWith("api.certificate.")))
            {
                OnHttpClientUpdated();
            }
        }

        protected virtual void OnHttpClientUpdated()
        {
            HttpClientUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
