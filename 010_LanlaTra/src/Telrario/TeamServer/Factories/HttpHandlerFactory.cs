using Telrario.TeamServer.Handlers;
using System.Net.Http;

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
            ServerCertificateValidationFactory certificateValidationFactory
        )
        {
            _proxyFactory = proxyFactory;
            _certificateFactory = certificateFactory;
            _certificateValidationFactory = certificateValidationFactory;
        }

        public virtual HttpMessageHandler Create()
        {
            var httpClientHandler = new HttpClientHandler
            {
                UseCookies = false,
                AllowAutoRedirect = false
            };

            if (_proxyFactory.TryCreate(out var proxyConfiguration))
            {
                httpClientHandler.Proxy = proxyConfiguration;
                httpClientHandler.UseProxy = true;
            }

            if (_certificateFactory.TryCreate(out var certificate))
            {
                httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                httpClientHandler.ClientCertificates.Add(certificate);
            }

            httpClientHandler.ServerCertificateCustomValidationCallback = _certificateValidationFactory.Create();

            ApplyNetCoreSocketsSettings(httpClientHandler);

            return httpClientHandler;
        }

        // Digs into the internals of HttpClientHandler to reach the
        // underlying SocketsHttpHandler.
        private static void ApplyNetCoreSocketsSettings(HttpClientHandler httpClientHandler)
        {
            var socketsHandlerField = typeof(HttpClientHandler).GetField("_socketsHttpHandler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            if (socketsHandlerField == null)
                socketsHandlerField = typeof(HttpClientHandler).GetField("_underlyingHandler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            if (socketsHandlerField != null)
            {
                var socketsHandler = socketsHandlerField.GetValue(httpClientHandler);
                if (socketsHandler?.GetType().Name == "SocketsHttpHandler")
                {
                    var prop = socketsHandler.GetType().GetProperty("PooledConnectionLifetime", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    if (prop != null)
                    {
                        // set our pooled lifetime to 30 minutes
                        prop.SetValue(socketsHandler, System.TimeSpan.FromMinutes(30));
                    }
                }
            }
        }
    }
}
