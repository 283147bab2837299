using System;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using DalteNo.Configurations;
using DalteNo.Telemetry.Metrics.Counters.Implementations;
using Telrario.TeamServer.Handlers;
using Telrario.TeamServer.Http;

namespace Telrario.TeamServer.Clients.TeamServer
{
    public class TeamServerHttpClientFactory : ITeamServerHttpClientFactory
    {
        private readonly IConfiguration _config;
        private readonly IHttpClientHandlerProxyFactory _proxyFactory;
        private readonly IClientCertificateFactory _certificateFactory;
        private readonly ServerCertificateValidationFactory _certificateValidationFactory;
        private readonly ICommunicationMetricTracker _metricTracker;
        private readonly IGlobalServicePointConfigurator _servicePointConfigurator;

        /// <summary>
        /// Create a new instance of the <see cref="TeamServerHttpClientFactory"/>
        /// class with the supplied <see cref="IHttpClientHandlerProxyFactory"/>
        /// factory class and <see cref="IConfiguration"/> as constructor arguments.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="proxyFactory"><see cref="IHttpClientHandlerProxyFactory"/></param>
        /// <param name="certificateFactory"><see cref="IClientCertificateFactory"/></param>
        /// <param name="certificateValidationFactory"><see cref="ServerCertificateValidationFactory"/></param>
        public TeamServerHttpClientFactory(IConfiguration config,
                                           IHttpClientHandlerProxyFactory proxyFactory,
                                           IClientCertificateFactory certificateFactory,
                                           ServerCertificateValidationFactory certificateValidationFactory,
                                           ICommunicationMetricTracker metricTracker,
                                           IGlobalServicePointConfigurator servicePointConfigurator)
        {
            _config = config;
            _proxyFactory = proxyFactory;
            _certificateFactory = certificateFactory;
            _certificateValidationFactory = certificateValidationFactory;
            _metricTracker = metricTracker;
            _servicePointConfigurator = servicePointConfigurator;
        }

        /// <inheritdoc />
        public HttpClient CreateHttpClient()
        {
            var baseUrl = _config.GetStringValue("api.url");
            // A missing or non-absolute API URL stops client creation with an ArgumentException.
            if (baseUrl == null || !Uri.IsWellFormedUriString(baseUrl, UriKind.Absolute))
            {
                throw new ArgumentException("Invalid Telrario URL was specified.");
            }

            // Request order is metrics, then logging, then gzip, then the socket handler;
            // responses pass back in reverse.
            var httpClient = new HttpClient(new TelemetryMetricsHandler(new RequestLoggingHandler(new DynamicGzipRequestHandler(CreateHttpClientHandler())), _metricTracker))
            {
                // Relative resolution keeps the base path only up to its last slash: ".../app/"
                // gives ".../app/Telrario/", but ".../app" gives ".../Telrario/". The trailing
                // slash lets relative request paths append below "Telrario/".
                BaseAddress = new Uri(new Uri(baseUrl), "Telrario/")
            };

            httpClient.DefaultRequestHeaders.Clear();

            // Runs on every client creation, after the client is built.
            _servicePointConfigurator.Setup();
            return httpClient;
        }

        private HttpClientHandler CreateHttpClientHandler()
        {
            // Redirects are not followed, so 3xx responses reach the caller; cookies are neither
            // stored nor sent.
            var httpClientHandler = new HttpClientHandler
            {
                UseCookies = false,
                AllowAutoRedirect = false,
            };

            if (_proxyFactory.TryCreate(out var proxy))
            {
                httpClientHandler.UseProxy = true;
                httpClientHandler.Proxy = proxy;
            }

            // create the clientCertificate if it is valid
            if (_certificateFactory.TryCreate(out X509Certificate clientCertificate))
            {
                // Manual mode makes the handler offer the certificate added here instead of
                // choosing one automatically.
                httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                httpClientHandler.ClientCertificates.Add(clientCertificate);
            }

            // Set on every handler, whether or not a proxy or client certificate was applied.
            httpClientHandler.ServerCertificateCustomValidationCallback =_certificateValidationFactory.Create();
            
            ApplySocketsSettings(httpClientHandler);

            return httpClientHandler;
        }

        // Apply socket settings to our HttpClientHandler so that pooled connections of an
        // underlying SocketsHttpHandler are recycled after a fixed lifetime instead of
        // being kept alive indefinitely.
        private static void ApplySocketsSettings(HttpClientHandler httpClientHandler)
        {
            // The private field name differs between runtime versions, so both known names are
            // tried.
            FieldInfo underlyingHandlerField = typeof(HttpClientHandler).GetField("_socketsHttpHandler", BindingFlags.NonPublic | BindingFlags.Instance);
            if (underlyingHandlerField == null)
            {
                underlyingHandlerField = typeof(HttpClientHandler).GetField("_underlyingHandler", BindingFlags.NonPublic | BindingFlags.Instance);
            }

            // The privates needed above are not there in non-core, so only apply this setting for netcoreapp3.0 or greater
            if (underlyingHandlerField != null)
            {
                var underlyingHandler = underlyingHandlerField.GetValue(httpClientHandler);
                if (underlyingHandler != null)
                {
                    // Matched by type name because the type is not referenced at compile time.
                    if (underlyingHandler.GetType().Name == "SocketsHttpHandler")
                    {
                        PropertyInfo prop = underlyingHandler.GetType().GetProperty("PooledConnectionLifetime", BindingFlags.Instance | BindingFlags.Public);
                        if (prop != null)
                        {
                            // Pooled connections are closed and reopened after 30 minutes.
                            prop.SetValue(underlyingHandler, TimeSpan.FromMinutes(30));
                        }
                    }
                }
            }
        }
    }
}
