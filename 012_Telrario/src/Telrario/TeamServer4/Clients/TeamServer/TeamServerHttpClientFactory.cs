/*
 * Produces the HttpClient that the RestEase TeamServer clients use. It checks api.url, builds a
 * handler with an optional proxy and client certificate, wraps that handler in
 * RequestLoggingHandler, and roots the base address at the Telrario/ path. When configuration keys
 * under api.certificate. change, it raises HttpClientUpdated so consumers can ask for a new
 * client.
 */
using System;
using System.Linq;
using System.Net.Http;
using DalteNo.Configurations;
using DalteNo.Logs;
using Telrario.TeamServer4.Http;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.RestEase;

namespace Telrario.TeamServer4.Clients.TeamServer
{
    public class TeamServerHttpClientFactory : ITeamServerHttpClientFactory
    {
        /// <inheritdoc />
        public event HttpClientUpdated HttpClientUpdated;

        private readonly IConfiguration _config;
        private readonly IHttpClientHandlerProxyFactory _proxyFactory;
        private readonly IClientCertificateFactory _certificateFactory;
        private readonly ITeamServerRequestLog _logAdapter;

        public TeamServerHttpClientFactory(IConfiguration config,
            IHttpClientHandlerProxyFactory proxyFactory,
            IClientCertificateFactory certificateFactory,
            ITeamServerRequestLog logAdapter)
        {
            _config = config;
            _proxyFactory = proxyFactory;
            _certificateFactory = certificateFactory;
            _logAdapter = logAdapter;

            _config.ConfigChanged += ConfigChanged;
        }

        /// <inheritdoc />
        public HttpClient CreateHttpClient()
        {
            var baseUrl = _config.GetStringValue("api.url");

            // When api.url is missing or not absolute, the caller gets null rather than an
            // exception and must handle a null client.
            if (!Uri.IsWellFormedUriString(baseUrl, UriKind.Absolute))
            {
                Logging.LogError("Invalid URL specified for TeamServer: {0}", baseUrl);
                return null;
            }

            var client = new HttpClient(new RequestLoggingHandler(CreateHttpClientHandler(), _logAdapter, _config))
                {
                    BaseAddress = new Uri(new Uri(baseUrl), "Telrario/")
                };

            client.DefaultRequestHeaders.Clear();

            return client;
        }

        private HttpClientHandler CreateHttpClientHandler()
        {
            // With cookies and automatic redirects both off, a 3xx response reaches the logging
            // handler and the caller unchanged instead of being followed.
            var handler = new HttpClientHandler
                {
                    UseCookies = false,
                    AllowAutoRedirect = false
                };

            if (_proxyFactory.TryCreate(out var webProxy))
            {
                handler.UseProxy = true;
                handler.Proxy = webProxy;
            }

            if (_certificateFactory.TryCreate(out var certificate))
            {
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.ClientCertificates.Add(certificate);
            }

            return handler;
        }
        
        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only keys starting with api.certificate. raise the event; changes to proxy settings
            // or to api.url do not.
            if (e.ChangedValueKeys.Any(key => key.StartsWith("api.certificate.")))
            {
                OnHttpClientUpdated();
            }
        }

        /// <summary>
        /// Fires the HttpClientUpdated event.
        /// </summary>
        protected virtual void OnHttpClientUpdated()
        {
            HttpClientUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
