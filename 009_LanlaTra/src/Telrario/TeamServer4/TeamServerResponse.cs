/*
 * Holds the outcome of one team-server request: status, HTTP code, message, URL and body. Both
 * constructors set Status to Failure, so code reporting success must set Status itself.
 */
using System.Net;
using DalteNo.TeamServerMessages;

namespace Telrario.TeamServer4
{
    public class TeamServerResponse
    {
        public TeamServerResponse()
        {
            Status = ResponseStatus.Failure;
            ResponseCode = HttpStatusCode.Unused;
        }

        public TeamServerResponse(HttpStatusCode statusCode, string reason, System.Uri uri)
        {
            Status = ResponseStatus.Failure;
            ResponseCode = statusCode;
            Message = reason;
            // uri must not be null, since its AbsoluteUri is read here.
            Url = uri.AbsoluteUri;
        }

        public virtual HttpStatusCode ResponseCode { get; set; }

        public string Message { get; set; }

        public virtual ResponseStatus Status { get; set; }

        public string Url { get; set; }

        public virtual string ResponseBody { get; set; }

        // If this is a registration request, this object will contain optional json data from TeamServer
        public virtual object TsObject { get; set; }
    }
}
