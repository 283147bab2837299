using System.IO;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.TeamServerMessages.Details;
using Telrario.TeamServer.Http;
using Telrario.TeamServer.Interfaces;

namespace Telrario.TeamServer.Requests
{
    /// <summary>
    /// A type that abstracts behaviors and values associated with a TeamServer request.
    /// </summary>
    public interface ITeamServerRequest
    {
        /// <summary>
        /// The application the request reports about.
        /// </summary>
        SensorsApplicationInfo Application { get; set; }

        /// <summary>
        /// A reference to some IRequestServerInfo instance.
        /// 
        ///  This type hadn't been marked as obsolete and had been used within at least one inheritor of TeamServerBaseRequest,
        /// so it was marked with a "DO NOT USE" tag. It now no longer sends messages from Preflight and never had been used anywhere else. 
        /// This type had been left unmodified for this reason and to avoid making changes in all other inherited types. 
        /// </summary>
        IRequestServerInfo Server { get; set; }

        /// <summary>
        /// Outcome label for a trace request, taking one of the TraceRequestFate values. It is
        /// settable, so it can be updated as the request moves through sending.
        /// </summary>
        string Fate { get; set; }
        /// <summary>
        /// The HTTP method used when the request is converted into an HttpRequestMessage.
        /// </summary>
        TeamServerBaseRequest.HttpRequestMethod HttpVerb { get; }
        /// <summary>
        /// The content type sent with the stream that GetRequestBody returns.
        /// </summary>
        string ContentType { get; }
        /// <summary>
        /// Service path for the request, relative to the TeamServer endpoint the wrapper is
        /// configured for.
        /// </summary>
        string ServicePath { get; }

        /// <summary>
        /// Indicates if the preflight call is needed. This value should be checked before calling the
        /// GetPreflightObject(int).
        /// </summary>
        bool RequiresPreflight { get; }

        /// <summary>
        /// What key means is left to each implementation.
        /// </summary>
        PreflightMessageDTM GetPreflightObject(int key);
        
        /// <summary>
        /// Gets a request body that will be assigned to HttpRequestMessage.Content.
        /// </summary>
        /// <returns>A Stream instance that will be disposed when the HttpRequestMessage.Dispose()
        /// method is called.</returns>
        Stream GetRequestBody();

        long GetDataHash();

        /// <summary>
        /// Notifies the request type of the resulting ITeamServerHttpClientWrap.SendAsync(TeamServerBaseRequest)
        /// operation and response which occurs after the HttpResponseMessage has been obtained. Here, type mapping
        /// occurs so that the request is able to obtain DTO values as needed. 
        /// 
        /// Upon exiting this method, all post-processing work should be completed. Here, implementing instances will
        /// be able to signal the request class for when it it finished processing, and the caller would then be
        /// in a position to assume that it is safe to dispose the original request instance and its associated resources.
        /// 
        /// The response instance provided here, in most cases, should have a null Success value and a null Message value.
        /// Additional logic may be needed (within a given implementation) to access the resulting entity stream.
        ///
        /// This method's returned value indicates if the caller should re-attempt the request later; currently, mostly
        /// IDiscoveryClient.SendAsync(TeamServerBaseRequest) method implementations signal such a value.
        /// </summary>
        /// <param name="response">A type that provides an abstraction over HttpResponseMessage. An instance
        /// of this type should be available as soon as the "SendAsync" method containing the
        /// HttpCompletionOption.ResponseHeadersRead option is used. It is recommended to avoid accessing
        /// the Content property whenever possible.
        /// </param>
        Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response);
    }
}
