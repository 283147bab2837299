/*
 * Holds the outcome of one HTTP request: its status code, a success-or-failure flag, the body, a
 * reason message, the URL and an untyped result object. Both constructors start in the Failure
 * state, so callers must set Status themselves to mark success.
 */
using System.Net;



namespace NordaRel
{
    public class TeamServerResponse
    {
        private HttpStatusCode _responseCode;
        private ResponseStatus _status;
        private string _responseBody;

        public TeamServerResponse()
        {
            _status = ResponseStatus.Failure;
            // HttpStatusCode.Unused (306) stays as the code until a real response code is
            // assigned.
            _responseCode = HttpStatusCode.Unused;
        }

        /// <summary>
        /// Reads uri.AbsoluteUri directly, so a null uri throws NullReferenceException. Status
        /// stays Failure even when statusCode is a success code such as 200.
        /// </summary>
        public TeamServerResponse(HttpStatusCode statusCode, string reason, System.Uri uri)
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

        public string Message
        {
            get;
            set;
        }

        public virtual ResponseStatus Status
        {
            get { return _status; }
            set { _status = value; }
        }

        public string Url
        {
            get;
            set;
        }

        public virtual string ResponseBody
        {
            get { return _responseBody; }
            set { _responseBody = value; }
        }

        public virtual object TsObject
        {
            get;
            set;
        }
    }
}
