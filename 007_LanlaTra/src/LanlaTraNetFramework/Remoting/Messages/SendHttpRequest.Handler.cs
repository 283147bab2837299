/*
 * Sends a serializable request through a client held in the shared container and returns the
 * response in serializable form. Invoke checks the request and looks up the client, then SendAsync
 * converts the message, sends it and copies the response.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LanlaTraNetFramework.Remoting.Models;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public static partial class SendHttpRequest
    {
        public class Handler : IRemotingHandler<Request, Response>
        {
            private readonly RemoteHttpClientContainer _clientContainer;

            public Handler(RemoteHttpClientContainer clientContainer)
            {
                _clientContainer = clientContainer;
            }

            public async Task<Response> Invoke(Request request)
            {
                if (request.RequestMessage == null)
                {
                    throw new InvalidOperationException();
                }

                var httpClient = _clientContainer.Get(request.HttpClient);
                if (httpClient == null)
                {
                    throw new Exception("HttpClient reference does not exist.");
                }

                // Cancels after request.Timeout, one minute by default. Clients made by
                // CreateHttpClient keep HttpClient's 100-second default Timeout, so a value of
                // five minutes is still cut at 100 seconds.
                var cancellationToken = new CancellationTokenSource(request.Timeout).Token;

                var responseMessage = await SendAsync(httpClient, request.RequestMessage, cancellationToken);
                return new Response
                {
                    ResponseMessage = responseMessage
                };
            }

            private static async Task<SerializableHttpResponseMessage> SendAsync(HttpClient httpClient, SerializableHttpRequestMessage serializableRequestMessage, CancellationToken cancellationToken)
            {
                using var httpRequestMessage = serializableRequestMessage.ToHttpRequestMessage();
                var responseMessage = await httpClient.SendAsync(httpRequestMessage, cancellationToken);
                // Passes the original serializable request on, so the response carries it back
                // instead of rebuilding it from httpRequestMessage, which is disposed when this
                // method returns.
                return await SerializableHttpResponseMessage.Create(serializableRequestMessage, responseMessage);
            }
        }
    }
}
