/*
 * An HttpMessageHandler that sends no traffic itself: each request is serialized and passed
 * through the mediator to a remote HttpClient named by the stored reference, and the reply is
 * rebuilt as a local HttpResponseMessage. Disposing sends a destroy message for that same client
 * reference.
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

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage requestMessage,
            CancellationToken cancellationToken)
        {
            using (var protect = new ProtectScopeHelper())
            {
                // Each forwarded request carries a fixed one-minute timeout, independent of the
                // caller's settings.
                var requestPayload =
                    new Messages.SendHttpRequest.Request
                    {
                        HttpClient = _httpClient,
                        RequestMessage = await SerializableHttpRequestMessage.Create(requestMessage),
                        Timeout = TimeSpan.FromMinutes(1),
                    };
                // The mediator returns the reply directly rather than a task, so this call blocks
                // until the remote side answers.
                var response = _mediator.Send<Messages.SendHttpRequest.Request, Messages.SendHttpRequest.Response>(requestPayload);

                // A reply with no response message counts as a remoting failure instead of
                // yielding null.
                if (response.ResponseMessage == null)
                {
                    throw new InvalidOperationException("Invalid data was returned during remoting.");
                }

                return response.ResponseMessage.ToHttpResponseMessage();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // When called from a finalizer, no message is sent, so only an explicit Dispose
            // releases the remote client.
            if (!disposing)
            {
                return;
            }

            var requestPayload =
                new Messages.DestroyHttpClient.Request
                {
                    HttpClient = _httpClient,
                };
            _mediator.Send<Messages.DestroyHttpClient.Request, Messages.DestroyHttpClient.Response>(requestPayload);
        }
    }
}
