using System.Net;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// This class interacts with the update rest endpoint on the teamserver
    /// </summary>
    public class VersionRequest: TeamServerBaseRequest
    {
        private readonly string _version;

        #region Properties

        /// <summary>
        /// Gets the servlet path
        /// </summary>
        public override string ServicePath
        {
            get
            {
                // The version is appended to the path unencoded; a null version gives a path
                // ending in "newer/".
                return "/Telrario/s/api/dotnet/newer/" + _version;
            }
        }

        /// <summary>
        /// Gets the http request type
        /// </summary>
        public override HttpRequestMethod HttpVerb
        {
            get
            {
                return HttpRequestMethod.Get;
            }
        }

        /// <summary>
        /// Gets if a preflight request is required
        /// </summary>
        public override bool RequiresPreflight
        {
            get
            {
                return false;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Instantiates a new instance of the <see cref="VersionRequest"/> class
        /// </summary>
        /// <param name="version">The version used to check for updates</param>
        public VersionRequest(string version)
            : base(null, null)
        {
            _version = version;
        }

        #endregion

        #region Implementation

        /// <inheritdoc />
        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // Blocks the calling thread until the async version finishes; ConfigureAwait(false)
            // below keeps this from deadlocking on a context that only allows one thread.
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        /// <inheritdoc />
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var retval = new TeamServerResponse(response.StatusCode,
                response.ReasonPhrase,
                response.RequestUri);

            switch (response.StatusCode)
            {
                // Only 200 carries a body, presumably details of a newer version; ResponseBody
                // stays unset for other codes.
                case HttpStatusCode.OK:
                    retval.Status = ResponseStatus.Success;

                    //read the response body
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    retval.ResponseBody = body;
                    break;

                // 304 and 404 also count as success, so a caller tells "update available" apart
                // from "no update" by whether ResponseBody is set, not by Status.
                case HttpStatusCode.NotModified:
                case HttpStatusCode.NotFound:
                    retval.Status = ResponseStatus.Success;
                    break;
            }

            return retval;
        }
        #endregion
    }
}
