/*
 * Removes a client from the shared container by its reference and disposes it, ending that
 * client's lifetime.
 */
using LanlaTraNetFramework.Remoting.Models;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public static partial class DestroyHttpClient
    {
        public class Handler : IRemotingHandler<Request, Response>
        {
            private readonly RemoteHttpClientContainer _clientContainer;

            public Handler(RemoteHttpClientContainer clientContainer)
            {
                _clientContainer = clientContainer;
            }

            public Response Invoke(Request request)
            {
                var client = _clientContainer.Remove(request.HttpClient);
                // When Remove returns null because no client is stored under the reference, the
                // null check lets the call finish with an empty Response.
                client?.Dispose();

                return new Response();
            }
        }
    }
}
