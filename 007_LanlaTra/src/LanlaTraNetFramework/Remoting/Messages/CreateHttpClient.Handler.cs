/*
 * Builds an HttpClient in this process from a CreateHttpClient request, stores it in the shared
 * container and returns only the reference the container hands back. Later SendHttpRequest and
 * DestroyHttpClient calls use that reference to reach the same client.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using LanlaTraNetFramework.Remoting.Models;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public static partial class CreateHttpClient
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
                var handler = new HttpClientHandler
                {
                    UseCookies = request.UseCookies,
                    AllowAutoRedirect = request.AllowAutoRedirect,
                    UseProxy = request.UseProxy,
                    Proxy = request.Proxy,
                    ClientCertificateOptions = request.ClientCertificateOptions
                };
                // ClientCertificates defaults to an empty array; AddRange throws
                // ArgumentNullException if a caller sets it to null.
                handler.ClientCertificates.AddRange(request.ClientCertificates);
                var httpClient = new HttpClient(handler);
                var httpClientReference = _clientContainer.Add(httpClient);

                return new Response
                {
                    HttpClient = httpClientReference
                };
            }
        }
    }
}
