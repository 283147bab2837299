/*
 * Classifies HTTP status codes: 401, 403, 406 and 412 count as authentication errors, and every
 * other code, successes included, returns false.
 */
using System.Net;

namespace Telrario.TeamServer4.Utilities
{
    public static class HttpResponseHelper
    {
        public static bool IsAuthenticationError(HttpStatusCode statusCode)
        {
            switch (statusCode)
            {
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
