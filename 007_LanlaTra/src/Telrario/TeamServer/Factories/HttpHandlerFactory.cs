/*
 * Builds a new HttpClientHandler for API traffic on each call, with cookies and automatic
 * redirects turned off. It then applies the proxy, client certificate and server certificate
 * callback from the injected factories, each only when its factory produces one. On .NET Core it
 * also uses reflection to reach the handler's private SocketsHttpHandler and limit how long pooled
 * connections live.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using NLog;

namespace Telrario.TeamServer.Factories
{
    public class HttpHandlerFactory : IHttpHandlerFactory
    {
        private readonly IHttpClientHandlerProxyFactory _proxyFactory;
        private readonly IClientCertificateFactory _certificateFactory;
        private readonly ServerCertificateValidationFactory _certificateValidationFactory;

        public HttpHandlerFactory(
            IHttpClientHandlerProxyFactory proxyFactory,
            IClientCertificateFactory certificateFactory,
            ServerCertificateValidationFactory certificateValidationFactory)
        {
            _proxyFactory = proxyFactory;
            
            _certificateFactory = certificateFactory;
            _certificateValidationFactory = certificateValidationFactory;
        }

        public virtual HttpMessageHandler Create()
        {
            var httpClientHandler = new HttpClientHandler()
            {
                UseCookies = false,
                AllowAutoRedirect = false,
            };

            if (_proxyFactory.TryCreate(out var webProxy))
            {
                httpClientHandler.UseProxy = true;
                httpClientHandler.Proxy = webProxy;
            }

            if (_certificateFactory.TryCreate(out var certificate))
            {
                // In Manual mode the handler sends only the certificates added to
                // ClientCertificates.
                httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                httpClientHandler.ClientCertificates.Add(certificate);
            }

            // A null callback from the factory leaves the default server certificate validation in
            // place.
            httpClientHandler.ServerCertificateCustomValidationCallback = _certificateValidationFactory.Create();

            // Apply .NET Core SocketsHttpHandler settings
            ApplyNetCoreSocketsSettings(httpClientHandler);

            return httpClientHandler;
        }

        /// <summary>
        /// Works only through private members. Each guard returns silently, so the handler is left
        /// unchanged when the field is missing, empty or not a SocketsHttpHandler. It runs before
        /// the handler is returned, because SocketsHttpHandler rejects property changes after its
        /// first request.
        /// </summary>
        private static void ApplyNetCoreSocketsSettings(HttpClientHandler httpClientHandler)
        {
            var handlerType = typeof(HttpClientHandler);
            // The private field name differs between runtime versions, so both known names are
            // tried in turn.
            var handlerFieldInfo = handlerType.GetField("_socketsHttpHandler", BindingFlags.NonPublic | BindingFlags.Instance) ??
                                   handlerType.GetField("_underlyingHandler", BindingFlags.NonPublic | BindingFlags.Instance);

            if (handlerFieldInfo == null)
            {
                return;
            }

            var handler = handlerFieldInfo.GetValue(httpClientHandler);
            if (handler == null)
            {
                return;
            }

            if (handler.GetType().Name != "SocketsHttpHandler")
            {
                return;
            }

            var poolLifetimeProperty = handler.GetType().GetProperty("PooledConnectionLifetime", BindingFlags.Public | BindingFlags.Instance);

            // Pooled connections are closed and reopened after 30 minutes, so long-lived clients
            // pick up DNS changes.
            poolLifetimeProperty?.SetValue(handler, TimeSpan.FromMinutes(30));
        }
    }
}
