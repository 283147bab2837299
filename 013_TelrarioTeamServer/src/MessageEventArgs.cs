using System;
using System.Net;
using DalteNo.Messages;

namespace Telrario.TeamServer
{
    /// <summary>
    /// Carries the request type and the response status code, so a subscriber can tell which
    /// message produced which reply without seeing the response itself.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the type of the message request.
        /// </summary>
        public Type RequestType { get; set; }

        /// <summary>
        /// Gets or sets the code of the TeamServer response.
        /// </summary>
        public HttpStatusCode ResponseCode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageEventArgs"/> class.
        /// </summary>
        /// <param name="requestType">Request type.</param>
        /// <param name="responseCode">Response code.</param>
        public MessageEventArgs(Type requestType, HttpStatusCode responseCode)
        {
            RequestType = requestType;
            ResponseCode = responseCode;
        }
    }
}
