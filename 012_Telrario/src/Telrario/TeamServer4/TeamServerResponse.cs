using System;
using System.Net;

namespace Telrario.TeamServer4
{
  public class TeamServerResponse
  {
    private HttpStatusCode _responseCode;
    private ResponseStatus _status;

    /// <summary>
    /// Drop back for an empty response.
    /// </summary>
    public TeamServerResponse()
    {
      _status = ResponseStatus.Failure;
      _responseCode = HttpStatusCode.Unused;
    }

    /// <summary>
    /// Status starts as Failure even for successful HTTP codes; the caller must set Status. A null
    /// uri throws.
    /// </summary>
    public TeamServerResponse(HttpStatusCode statusCode, string reason, Uri uri)
    {
      _status = ResponseStatus.Failure;
      _responseCode = statusCode;
      Message = reason;
      Url = uri.AbsoluteUri;
    }

    public virtual HttpStatusCode ResponseCode
    {
      get { return _responseCode; }
      set { _responseCode = value; }
    }

    /// <summary>
    /// Gets or sets the message.
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets the response status.
    /// </summary>
    public virtual ResponseStatus Status
    {
      get { return _status; }
      set { _status = value; }
    }

    /// <summary>
    /// Gets or sets the URL.
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Gets or sets the response body.
    /// </summary>
    public virtual string ResponseBody { get; set; }

    public virtual object TsObject { get; set; }
  }
}
