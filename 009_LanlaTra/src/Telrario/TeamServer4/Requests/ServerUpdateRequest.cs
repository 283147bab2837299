using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using Telrario.TeamServer4.Utilities;
using System.Net;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// This class represents the rest call used to update the server
    /// </summary>
    public class ServerUpdateRequest : JsonTeamServerBaseRequest<ServerSupplementalData>
    {
        private readonly ServerSupplementalData _supplementalData;

        #region Properties

        /// <summary>
        /// Gets the servlet path
        /// </summary>
        public override string ServicePath
        {
            get
            {
                return "/Telrario/s/server/";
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
        /// Instantiates a new instance of the <see cref="ServerUpdateRequest"/> class
        /// </summary>
        /// <param name="server">The server to update</param>
        /// <param name="supplementalData">The needed supplemental data</param>
        public ServerUpdateRequest(IRequestServerInfo server, ServerSupplementalData supplementalData)
            : base(server, null)
        {
            // Only the server is passed to the base, so Application stays null; nothing here reads
            // it, but shared code that does would get null for this request.
            _supplementalData = supplementalData;
        }

        #endregion

        #region Implementation

        /// <inheritdoc />
        public override ServerSupplementalData GetRequestModel()
        {
            return _supplementalData;
        }

        /// <inheritdoc />
        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // Status is left at whatever TeamServerResponse defaults to unless a case below sets
            // it, so only 204 No Content counts as success here.
            var retval = new TeamServerResponse(response.StatusCode,
                response.ReasonPhrase,
                response.RequestUri);

            switch (response.StatusCode)
            {
                case HttpStatusCode.NoContent:
                    retval.Status = ResponseStatus.Success;
                    break;
            }

            // An authentication failure is recorded on the result, as in TraceRequest.
            if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                retval.Status = ResponseStatus.AuthenticationError;
            }

            return retval;
        }

        /// <inheritdoc />
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            // The work is synchronous; the task is already complete when returned.
            return await Task.FromResult(ProcessHttpResponse(response));
        }
        #endregion
    }
}
