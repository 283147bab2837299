/*
 * Builds configured HttpClient instances for the team server and tells subscribers when
 * certificate settings change. CreateHttpClient reads "api.url", rejects ill-formed values, and
 * wraps a newly built HttpClientHandler in a RequestLoggingHandler. That handler disables cookies
 * and redirects, adds an optional proxy and client certificate, and sets a server certificate
 * validation callback. The constructor subscribes to configuration changes, and any changed key
 * starting with "api.certificate." raises HttpClientUpdated so holders can create a fresh client.
 * Each call builds its own handler, so proxy and certificate settings are read when the client is
 * created.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using DalteNo.Configurations;
using DalteNo.Logs;
using Telrario.TeamServer.Http;
using Telrario.TeamServer.Logs;
using Telrario.TeamServer.RestEase;

namespace Telrario.TeamServer.Clients.TeamServer
{
    public class TeamServerHttpClientFactory : ITeamServerHttpClientFactory
    {
        public event HttpClientUpdated HttpClientUpdated;

        private readonly IConfiguration _config;
        private readonly IHttpClientHandlerProxyFactory _proxyFactory;
        private readonly IClientCertificateFactory _certificateFactory;
        private readonly ITeamServerRequestLog _logAdapter;
        private readonly ServerCertificateValidationFactory _certificateValidationFactory;

        public TeamServerHttpClientFactory(
            IConfiguration config,
            IHttpClientHandlerProxyFactory proxyFactory,
            IClientCertificateFactory certificateFactory,
            ITeamServerRequestLog logAdapter,
            ServerCertificateValidationFactory certificateValidationFactory)
        {
            _config = config;
            _proxyFactory = proxyFactory;
            _certificateFactory = certificateFactory;
            _logAdapter = logAdapter;
            _certificateValidationFactory = certificateValidationFactory;

            _config.ConfigChanged += ConfigChanged;
        }

        public HttpClient CreateHttpClient()
        {
            var apiurl = _config.GetStringValue("api.url");

            // A relative value such as "/api" fails this check, and callers then receive null
            // instead of a client.
            if (!Uri.IsWellFormedUriString(apiurl, UriKind.Absolute))
            {
                Logging.LogError("Invalid URL specified for Telrario: {0}", apiurl);
                return null;
            }

            var httpClient = new HttpClient(new RequestLoggingHandler(CreateHttpClientHandler(), _logAdapter, _config))
            {
                // Base ends with a slash so relative request paths are appended under "Telrario/"
                // instead of replacing the last segment.
                BaseAddress = new Uri(new Uri(apiurl), "Telrario/")
            };
            
            // it doesn't appear that any default headers, such as User-Agent, are being sent
            // however, explicitly clearing them is a cheap way to ensure they aren't sent if ever enabled
            httpClient.DefaultRequestHeaders.Clear();
            return httpClient;
        }

        /// <summary>
        /// Redirects are not followed, so a 3xx response reaches the caller unchanged, and no
        /// cookie state is kept between requests.
        /// </summary>
        private HttpClientHandler CreateHttpClientHandler()
        {
            var handler = new HttpClientHandler
            {
                UseCookies = false,
                AllowAutoRedirect = false
            };

            // When the proxy factory returns false, the handler keeps its default proxy behaviour.
            if (_proxyFactory.TryCreate(out var proxy))
            {
                handler.UseProxy = true;
                handler.Proxy = proxy;
            }

            if (_certificateFactory.TryCreate(out var cert))
            {
                // Manual mode makes the handler offer the certificate added here instead of
                // choosing one automatically.
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.ClientCertificates.Add(cert);
            }

            // This callback is always assigned, so server certificate checks follow whatever the
            // validation factory returns.
            handler.ServerCertificateCustomValidationCallback = _certificateValidationFactory.Create();

            return handler;
        }

        /// <summary>
        /// The event fires once per change notification, even when several certificate keys change
        /// together.
        /// </summary>
        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Any(key => key.StartsWith("api.certificate.")))
            {
                OnHttpClientUpdated();
            }
        }

        protected virtual void OnHttpClientUpdated()
        {
            // With no subscribers, the null-conditional call does nothing.
            HttpClientUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
