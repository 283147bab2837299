/*
 * Forwards HTTP requests through a mediator instead of sending them from this process. Each
 * request is converted to a serializable form and sent with the held client reference. The
 * serialized response that comes back is rebuilt as an HttpResponseMessage. Disposing the handler
 * asks the mediator to destroy that same referenced client, so the handler's lifetime ends the
 * remote client's lifetime.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Product.Protect;
using LanlaTraNetFramework.Remoting.Models;

namespace LanlaTraNetFramework.Remoting
{
    public class RemoteHttpClientHandlerFacade : HttpMessageHandler
    {
        private readonly IRemoteHttpClientMediator _mediator;
        private readonly HttpClientReference _httpClient;

        public RemoteHttpClientHandlerFacade(IRemoteHttpClientMediator mediator, HttpClientReference httpClient)
        {
            _mediator = mediator;
            _httpClient = httpClient;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage requestMessage,
            CancellationToken cancellationToken)
        {
            using (new ProtectScopeHelper())
            {
                var sendHttpRequest = new Messages.SendHttpRequest.Request()
                {
                    HttpClient = _httpClient,
                    RequestMessage = await SerializableHttpRequestMessage.Create(requestMessage),
                    Timeout = TimeSpan.FromMinutes(1)
                };

                // The cancellation token is not passed on; the remote side receives only the
                // one-minute Timeout set above.
                var response = _mediator.Send<Messages.SendHttpRequest.Request, Messages.SendHttpRequest.Response>(sendHttpRequest);
                if (response.ResponseMessage == null)
                {
                    throw new InvalidOperationException("Invalid data was returned during remoting.");
                }

                return response.ResponseMessage.ToHttpResponseMessage();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Finalizer-path calls, where disposing is false, skip the destroy message because it
            // goes through the managed mediator.
            if (!disposing) return;
            
            var destroyHttpClient = new Messages.DestroyHttpClient.Request()
            {
                HttpClient = _httpClient
            };
            
            _mediator.Send<Messages.DestroyHttpClient.Request, Messages.DestroyHttpClient.Response>(destroyHttpClient);
        }
    }
}
