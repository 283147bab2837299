using System;
using System.Net;
using JetBrains.Annotations;

namespace Telrario.TeamServer
{
    /// <summary>
    ///  A response from the TeamServer.
    /// </summary>
    [PublicAPI]
    public class TeamServerResponse
    {
        private HttpStatusCode _responseCode;

        private ResponseStatus _status;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public TeamServerResponse()
        {
            // A default response counts as failed until the sender marks it otherwise.
            _status = ResponseStatus.Failure;
            // Unused marks "no HTTP code received", which differs from any status the server
            // returns.
            _responseCode = HttpStatusCode.Unused;
        }

        /// <summary>
        /// Constructor for a failed request.
        /// </summary>
        /// <param name="statusCode">The exception status code reported by the TeamServer.</param>
        /// <param name="reason">The exception message reported by the TeamServer.</param>
        /// <param name="uri">The URI of the request.</param>
        public TeamServerResponse(HttpStatusCode statusCode, string reason, Uri uri)
        {
            _status = ResponseStatus.Failure;
            _responseCode = statusCode;
            Message = reason;
            // Throws if uri is null. AbsoluteUri also throws for a relative Uri, so callers must
            // pass an absolute one.
            Url = uri.AbsoluteUri;
        }

        /// <summary>
        /// Provides the HttpStatusCode returned by the server.
        /// </summary>
        public virtual HttpStatusCode ResponseCode
        {
            // Virtual accessors over a backing field let derived or mock responses override the
            // code.
            get => _responseCode;
            set => _responseCode = value;
        }

        /// <summary>
        /// Provides the message provided in the HttpResponse, or the client.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Provides the <see cref="ResponseStatus"/> of the TeamServer communication.
        /// </summary>
        public virtual ResponseStatus Status
        {
            get => _status;
            set => _status = value;
        }

        /// <summary>
        /// Provides the calling Url.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Provides the body of the Response.
        /// </summary>
        public virtual string ResponseBody { get; set; }

        /// <summary>
        /// Properties retrieved from calling API
        /// </summary>
        public virtual object TsObject { get; set; }
    }
}
