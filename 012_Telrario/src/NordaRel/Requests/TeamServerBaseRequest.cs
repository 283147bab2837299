using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;

namespace NordaRel.Requests
{
    /// <summary>
    /// Base class for specific TeamServer request types
    /// </summary>
    public abstract class TeamServerBaseRequest : ITeamServerRequest
    {
        /// <summary>
        /// Verbs a request can declare; subclasses choose one through HttpVerb.
        /// </summary>
        public enum HttpRequestMethod
        {
            Post,
            Get,
            Put,
            Delete,
            Head,
            Options,
            Trace
        }

        public IRequestApplicationInfo Application { get; set; }
        public IRequestServerInfo Server { get; set; }
        public abstract bool RequiresPreflight { get; }
        public abstract string ServicePath { get; }
        public virtual string Fate { get; set; }
        /// <summary>
        /// Defaults to PUT with an XML content type; JSON requests seal ContentType to
        /// application/json.
        /// </summary>
        public virtual HttpRequestMethod HttpVerb => HttpRequestMethod.Put;
        public virtual string ContentType => "text/xml";

        /// <summary>
        /// Process the given HttpResponse and turn it into a simpler-to-examine TeamServerResponse object.
        /// </summary>
        /// <param name="response">response received from TeamServer</param>
        /// <returns>simplified TeamServerResponse corresponding to the passed HttpResponse</returns>
        public abstract TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response);

        /// <summary>
        /// Asynchronously process the given HttpResponse and turn it into a simpler-to-examine TeamServerResponse object.
        /// </summary>
        /// <param name="response">response received from TeamServer</param>
        /// <returns>simplified TeamServerResponse corresponding to the passed HttpResponse</returns>
        public abstract Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response);

        /// <summary>
        /// Either argument may be null, as it is for the download, version and preflight requests.
        /// </summary>
        protected TeamServerBaseRequest(IRequestServerInfo server, IRequestApplicationInfo application)
        {
            Server = server;
            Application = application;
        }

        /*
         * Hashes are used by TeamServer to uniquely identify findngs. Because the content of a finding
         * may not be suited to being directly transfered to TeamServer (e.g., ServletRequests), for the time
         * being we design ValuesToHash/GetDataHash to hash only those fields we want.
         */

        public virtual long GetDataHash()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get the body of this request in a byte[]
        /// </summary>
        /// <returns>the request body as a byte[]</returns>
        public virtual byte[] GetRequestBody()
        {
            // A null body means the request is sent without content.
            return null;
        }

        /// <summary>
        /// Get a PreflightMessageDTM object that represents this request.
        /// </summary>
        /// <param name="key">the numeric key of this message in the collection of messages associated to a preflight request</param>
        /// <returns></returns>
        public virtual PreflightMessageDTM GetPreflightObject(int key)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Five listed statuses mean a credential or configuration problem on the sender's side,
        /// not a server fault.
        /// </summary>
        public static bool IsAuthenticationError(HttpStatusCode statusCode)
        {
            // From http://stackoverflow.com/a/29155999, it seems the safer route is to use a white-list of "user screwed up"
            //   status codes instead of just checking if the status code is 300 or higher.
            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotAcceptable:
                // A timeout is counted as an authentication error, so callers treat 408 like a
                // rejected credential.
                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.PreconditionFailed:
                    return true;
                default:
                    return false;
            }
        }
    }
}
