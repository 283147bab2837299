/*
 * Base type for requests sent to a team server. It holds the server and application info given at
 * construction and supplies defaults that subclasses may override: a PUT verb, a text/xml content
 * type, a null body and a data hash of 0. Each subclass must supply its service path, its
 * preflight entry, whether it needs preflight, and how to turn the HTTP reply into a
 * TeamServerResponse.
 */
using DalteNo;
using DalteNo.TeamServer;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace NordaRel.Request
{
    public abstract class ITeamServerRequest
    {
        private const string PUT_VERB = "PUT";
        private const string CONTENT_TYPE = "text/xml";
        public IRequestApplicationInfo Application { get; set; } = null;
        public IRequestServerInfo Server { get; set; } = null;
        public virtual string Fate { get; set; }

        protected ITeamServerRequest(IRequestServerInfo server, IRequestApplicationInfo application)
        {
            this.Server = server;
            this.Application = application;
        }

        public virtual long GetDataHash()
        {
            return 0;
        }

        public virtual string GetHttpVerb()
        {
            return PUT_VERB;
        }

        public virtual string GetContentType()
        {
            return CONTENT_TYPE;
        }

        /// <summary>
        /// A null body means the request sends no payload unless a subclass overrides this.
        /// </summary>
        public virtual byte[] GetRequestBody()
        {
            return null;
        }

        public abstract string GetServicePath();
        public abstract object GetPreflightObject(int key);
        public abstract bool RequiresPreflight();
        public abstract TeamServerResponse ProcessHttpResponse(HttpResponseMessage response);
        public abstract Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response);

        /// <summary>
        /// Exactly five codes count as authentication errors: 401, 403, 406, 408 and 412. Any other
        /// code, including 200, gives false.
        /// </summary>
        public static bool IsAuthenticationError(HttpStatusCode statusCode)
        {
            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotAcceptable:
                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.PreconditionFailed:
                    return true;
                default:
                    return false;
            }
        }
    }
}
