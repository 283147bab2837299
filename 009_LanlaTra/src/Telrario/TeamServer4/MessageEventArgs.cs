/*
 * Event data pairing the runtime type of a sent request with the HTTP status code its response
 * returned. Both properties stay settable.
 */
using System;
using System.Net;

namespace Telrario.TeamServer4
{
    public class MessageEventArgs : EventArgs
    {
        public Type RequestType { get; set; }

        public HttpStatusCode ResponseCode { get; set; }

        public MessageEventArgs(Type requestType, HttpStatusCode responseCode)
        {
            this.RequestType = requestType;
            this.ResponseCode = responseCode;
        }
    }
}
