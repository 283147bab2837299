/*
 * Treats HTTP codes 401, 403, 406 and 412 as authentication errors. When it sees one, the
 * reporting client pauses all communication.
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
      }

      return false;
    }
  }
}
