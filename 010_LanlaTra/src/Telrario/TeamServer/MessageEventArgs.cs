using Telrario.TeamServer.Requests;
using System;
using System.Net;

namespace Telrario.TeamServer
{
    /// <summary>
    /// Defines the <see cref="MessageEventArgs" /> for a request and its response code
    /// </summary>
    public class MessageEventArgs :  EventArgs
    {
        /// <summary>
        /// Gets or sets the RequestType
        /// </summary>
        public Type RequestType { get; set; }

        /// <summary>
        /// Gets or sets the ResponseCode
        /// </summary>
        public HttpStatusCode ResponseCode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageEventArgs"/> class.
        /// </summary>
        /// <param name="requestType">Type of the request.</param>
        /// <param name="responseCode">The response code.</param>
        public MessageEventArgs(Type requestType, HttpStatusCode responseCode)
        {
            // Holds the request's type and the HTTP status that came back for it.
            RequestType = requestType;
            ResponseCode = responseCode;
        }
    }
}
