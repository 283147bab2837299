/*
 * Defines the shared shape of a team-server request. It holds the target server and application,
 * the HTTP verb (PUT unless overridden), content type, service path and an optional raw body. It
 * also offers preflight hooks and requires each subclass to supply a response handler.
 * TelrarioHttpResponseMessage copies just the status, reason, request URI and content of an
 * HttpResponseMessage, so handlers work from those four values.
 */
namespace Telrario.TeamServer.Requests
{
    using DalteNo.TeamServerMessages.Details;
    using Telrario.TeamServer.Interfaces;

    using System;
    using System.IO;
    using System.Net;
    using System.Threading.Tasks;

    public abstract class TeamServerBaseRequest : ITeamServerRequest
    {
        public SensorsApplicationInfo Application { get; set; }

        public IRequestServerInfo Server { get; set; }

        public virtual string Fate { get; set; }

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
        /// PUT is the default for every request that does not override it.
        /// </summary>
        public virtual HttpRequestMethod HttpVerb
        {
            get { return HttpRequestMethod.Put; }
        }

        public virtual string ContentType
        {
            // The default content type is "text/xml"; subclasses override it.
            get { return "text/xml"; }
        }

        public abstract bool RequiresPreflight { get; }


        protected TeamServerBaseRequest(IRequestServerInfo server, SensorsApplicationInfo application)
        {
            Server = server;
            Application = application;
        }

        public virtual Stream GetRequestBody()
        {
            // Returning null here means the base supplies no body of its own; subclasses that send
            // one override this.
            return null;
        }

        public abstract string ServicePath { get; }

        /// <summary>
        /// Only requests that require a preflight are asked for this; those override it.
        /// </summary>
        public virtual PreflightMessageDTM GetPreflightObject(int key)
        {
            throw new NotSupportedException(GetType().Name + " is not sent through a preflight.");
        }

        /// <summary>
        /// Hash of the data a preflight message names; only preflighted requests have one and
        /// override this. 0 means no data hash (the client sends it as Report-Hash).
        /// </summary>
        public virtual long GetDataHash()
        {
            return 0;
        }

        /// <summary>
        /// Each subclass decides which status codes mean success, retry or failure.
        /// </summary>
        public abstract Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response);
    }

    public class TelrarioHttpResponseMessage
    {
        public required HttpStatusCode StatusCode { get; init; }

        public required string ReasonPhrase { get; init; }

        public required Uri RequestUri { get; init; }

        public required System.Net.Http.HttpContent Content { get; init; }

        public static TelrarioHttpResponseMessage Create(System.Net.Http.HttpResponseMessage message)
        {
            return new TelrarioHttpResponseMessage
            {
                StatusCode = message.StatusCode,
                ReasonPhrase = message.ReasonPhrase,
                RequestUri = message.RequestMessage.RequestUri,
                Content = message.Content
            };
        }
    }
}
