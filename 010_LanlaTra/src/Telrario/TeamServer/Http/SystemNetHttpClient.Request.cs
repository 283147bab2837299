using System.Net.Http;
using Telrario.TeamServer.Requests;

namespace Telrario.TeamServer.Http
{
    /// <summary>
    /// The part of <see cref="SystemNetHttpClient"/> that its SendAsync calls and the first commit
    /// lacks, written from that caller with the class's own helpers.
    /// </summary>
    public partial class SystemNetHttpClient
    {
        /// <summary>
        /// The message for one request: its verb and service path, the agent and
        /// server/application headers, and its body.
        /// </summary>
        private HttpRequestMessage BuildHttpRequestMessage(TeamServerBaseRequest request)
        {
            var httpRequest = new HttpRequestMessage(GetHttpMethod(request.HttpVerb), request.ServicePath);
            AddHttpHeaders(request, httpRequest);
            AddRequestBody(request, httpRequest);
            return httpRequest;
        }
    }
}
