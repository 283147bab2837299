/*
 * Defines the shared shape of every request in this document: a service path, whether a preflight
 * is needed, the server and application info, and sync and async reply handlers. By default a
 * request is a PUT with a text/xml content type and no body. Preflight messages and data hashes
 * throw until a subclass overrides them.
 */
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;
using System;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Requests
{
    public abstract class TeamServerBaseRequest : ITeamServerRequest
    {
        public abstract bool RequiresPreflight { get; }
        public abstract string ServicePath { get; }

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

        /// <summary>
        /// Either argument may be null. Several subclasses pass null, and PreflightRequest sets
        /// Server afterwards.
        /// </summary>
        protected TeamServerBaseRequest(IRequestServerInfo server, IRequestApplicationInfo application)
        {
            Server = server;
            Application = application;
        }

        public IRequestApplicationInfo Application { get; set; }

        public IRequestServerInfo Server { get; set; }

        public virtual string Fate { get; set; }

        public abstract TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response);

        public abstract Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response);

        public virtual HttpRequestMethod HttpVerb => HttpRequestMethod.Put;

        public virtual string ContentType => "text/xml";

        /// <summary>
        /// Overridden by the requests that set RequiresPreflight to true; others throw if asked.
        /// </summary>
        public virtual long GetDataHash()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Null means no body; JsonTeamServerBaseRequest seals this so that it always returns
        /// bytes.
        /// </summary>
        public virtual byte[] GetRequestBody()
        {
            return null;
        }

        public virtual PreflightMessageDTM GetPreflightObject(int key)
        {
            throw new NotImplementedException();
        }
    }
}
