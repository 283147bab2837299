/*
 * Reports server activity to TeamServer and keeps the server's last-update timestamp in step with
 * it. The constructor stamps the supplied activity DTM with the milliseconds elapsed since
 * server.ServerActivityLastUpdate, and GetRequestModel returns that same object. When TeamServer
 * answers 200 OK, the timestamp moves to now, so the next request measures from that point. Codes
 * 204 and 304 count as success but leave the timestamp where it was.
 */
using System;
using System.Threading.Tasks;

using DalteNo.Http;
using DalteNo.Logs;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using Telrario.TeamServer4.Utilities;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// This class is used to process a server activity request to the server.
    /// </summary>
    public class ServerActivityRequest : JsonTeamServerBaseRequest<ServerActivityDTM>
    {
        //--- Private data members ---------------------------------
        private readonly ServerActivityDTM serverActivity;
        
        //--- Public Methods ----------------------
        #region Public Methods

        //--- Constructors --------------------------------

        public override string ServicePath { get { return "/Telrario/api/ng/activity/server"; } }

        public override bool RequiresPreflight { get { return false; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerActivityRequest"/> class.
        /// </summary>
        /// <param name="server">The server information.</param>
        public ServerActivityRequest(IRequestServerInfo server, ServerActivityDTM serverActivity) : base(server, null)
        {
            this.serverActivity = serverActivity;
            // Writes into the caller's DTM and dereferences server, so server must not be null.
            // The cast truncates: a last update 2.5004 seconds ago gives 2500.
            this.serverActivity.MillisecondsSinceLastUpdate = (long)(DateTime.Now - server.ServerActivityLastUpdate).TotalMilliseconds;
        }
        
        /// <summary>
        /// Gets the request model.
        /// </summary>
        /// <returns>The request object to send to the server</returns>
        public override ServerActivityDTM GetRequestModel()
        {
            return serverActivity;
        }

        #endregion // public methods

        #region Overriders

        public async override Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Authentication errors are checked before the switch, so they become
            // AuthenticationError whatever the code is.
            if (!HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                switch (response.StatusCode)
                {
                    // 204 and 304 count as success with no body read and no reset of
                    // ServerActivityLastUpdate.
                    case System.Net.HttpStatusCode.NoContent:
                    case System.Net.HttpStatusCode.NotModified:
                        // set the status here..
                        tsResponse.Status = ResponseStatus.Success;
                        break;
                    case System.Net.HttpStatusCode.OK:
                        {
                            tsResponse.Status = ResponseStatus.Success;

                            // Resetting only on OK means the elapsed time keeps growing across
                            // failed, unmodified or empty responses.
                            this.Server.ServerActivityLastUpdate = DateTime.Now;

                            tsResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }
                        break;
                    // Any other code that is not an authentication error is an explicit Failure.
                    default:
                        tsResponse.Status = ResponseStatus.Failure;
                        break;
                }
            }
            else
            {
                tsResponse.Status = ResponseStatus.AuthenticationError;
            }

            return tsResponse;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // Synchronous callers block on the async handler.
            return ProcessHttpResponseAsync(response)
                .GetAwaiter()
                .GetResult();
        }

        #endregion Overriders
    }
}
