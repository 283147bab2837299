using System.Net;
using Telrario.TeamServer.Utilities;

namespace Telrario.TeamServer.Extensions
{
    /// <summary>
    /// Status code checks for the server clients. Written from its callers.
    /// </summary>
    public static class HttpStatusCodeExtensions
    {
        /// <summary>
        /// Whether the server refused the agent's credentials (the codes
        /// <see cref="HttpResponseHelper.IsAuthenticationError"/> names).
        /// </summary>
        public static bool IsAuthenticationError(this HttpStatusCode statusCode)
        {
            return HttpResponseHelper.IsAuthenticationError(statusCode);
        }
    }
}
