/*
 * Classifies an HTTP status code as an authentication error or not.
 */
using System.Net;

namespace Telrario.TeamServer.Utilities
{
    public static class HttpResponseHelper
    {
        public static bool IsAuthenticationError(HttpStatusCode statusCode)
        {
            switch (statusCode)
            {
                // Four codes count: 401, 403, 406 and 412. Every other status returns false,
                // including 407 proxy authentication.
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotAcceptable:
                case HttpStatusCode.PreconditionFailed:
                    return true;
                default:
                    return false;
            }
        }
    }
}
