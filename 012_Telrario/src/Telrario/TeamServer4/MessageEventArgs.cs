/*
 * Event data that pairs a request's type with the HTTP status code returned for it; the
 * constructor sets both, and both stay writable.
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
      RequestType = requestType;
      ResponseCode = responseCode;
    }
  }
}
