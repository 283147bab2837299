using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using LanlaTraNetFramework.Remoting.Messages;
using Telrario.TeamServer.Factories;

namespace LanlaTraNetFramework.Remoting.Overrides
{
    /// <summary>
    /// Creates the server client's HttpClient in the remote application domain and hands back a
    /// handler that sends every request through the mediator.
    /// </summary>
    public class RemoteHttpHandlerFactory : IHttpHandlerFactory
    {
        private readonly IRemoteHttpClientMediator _mediator;
        private readonly IHttpClientHandlerProxyFactory _proxyFactory;
        private readonly IClientCertificateFactory _certificateFactory;

        public RemoteHttpHandlerFactory(IRemoteHttpClientMediator mediator,
            IHttpClientHandlerProxyFactory proxyFactory,
            IClientCertificateFactory certificateFactory)
        {
            _mediator = mediator;
            _proxyFactory = proxyFactory;
            _certificateFactory = certificateFactory;
        }

        public HttpMessageHandler Create()
        {
            var request = new CreateHttpClient.Request
            {
                UseCookies = false,
                AllowAutoRedirect = false
            };

            if (_proxyFactory.TryCreate(out var proxyConfiguration))
            {
                request.Proxy = proxyConfiguration;
                request.UseProxy = true;
            }

            if (_certificateFactory.TryCreate(out var certificate))
            {
                request.ClientCertificateOptions = ClientCertificateOption.Manual;
                request.ClientCertificates = new X509Certificate[] { certificate };
            }

            var response = _mediator.Send<CreateHttpClient.Request, CreateHttpClient.Response>(request);
            return new RemoteHttpClientHandlerFacade(_mediator, response.HttpClient);
        }
    }
}
