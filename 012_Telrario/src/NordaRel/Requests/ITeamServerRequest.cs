using DalteNo;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;
using System.Threading.Tasks;

namespace NordaRel.Requests
{
    /// <summary>
    /// Request that can be sent to TeamServer via the TeamServerCommunication
    /// </summary>
    public interface ITeamServerRequest
    {
        IRequestApplicationInfo Application { get; set; }

        IRequestServerInfo Server { get; set; }

        string Fate { get; set; }

        TeamServerBaseRequest.HttpRequestMethod HttpVerb { get; }

        string ContentType { get; }

        string ServicePath { get; }

        /// <summary>
        /// Does this request need to have a preflight request to get a config key first?
        /// </summary>
        bool RequiresPreflight { get; }

        /// <summary>
        /// Gets the preflight object with a new config key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        PreflightMessageDTM GetPreflightObject(int key);

        /// <summary>
        /// Returns this request as a byte[]
        /// </summary>
        /// <returns></returns>
        byte[] GetRequestBody();

        /// <summary>
        /// Returns the hash of the contents of this request
        /// </summary>
        /// <returns></returns>
        long GetDataHash();

        /// <summary>
        /// Process the http response back from TeamServer and take any actions necessary with it
        /// </summary>
        TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response);

        /// <summary>
        /// Process the http response back from TeamServer and take any actions necessary with it
        /// </summary>
        Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response);
    }
}
