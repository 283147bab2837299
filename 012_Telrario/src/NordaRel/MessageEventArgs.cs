/*
 * Carries the type of a request and the HTTP status code it got back, so event handlers can tell
 * which request finished and how.
 */
using System;
using System.Net;

namespace NordaRel
{
    public class MessageEventArgs : EventArgs
    {
        public Type RequestType { get; set; }
        public HttpStatusCode ResponseCode { get; set; }

        public MessageEventArgs(Type requestType, HttpStatusCode responseCode)
        {
            RequestType = requestType;
            ResponseCode = responseCode;
        }
    }
}
