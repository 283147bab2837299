/*
 * Builds the periodic application activity report for the TeamServer and reads the reply, keeping
 * timing and settings state on the shared application object. GetRequestModel stamps the stored
 * payload with the current time and works out two durations from the application's last-update and
 * last-sent timestamps. The response handlers move those timestamps forward on a 200 or 204, so
 * the next report measures from this send. A 200 body is parsed for settings, and if they differ
 * from the current ones they replace the application's creation settings and raise its config
 * version.
 */
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// Sends the latest AppActivity (protection data) to the TeamServer
    /// </summary>
    public class AppActivityRequest : JsonTeamServerBaseRequest<AppActivityRequestJson>
    {
        /// <summary>
        /// The same payload object is changed in place on each GetRequestModel call, so repeated
        /// calls overwrite Sent and the durations instead of building a new body.
        /// </summary>
        private readonly AppActivityRequestJson appActivityRequestInfo;

        /// <summary>
        /// Application Activity specific service path
        /// </summary>
        public override string ServicePath => "/Telrario/api/ng/activity/application";

        /// <summary>
        /// App Activity does not require preflight
        /// </summary>
        public override bool RequiresPreflight => false;

        /// <summary>
        /// Create Activity request object.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="application"></param>
        /// <param name="appRequestInfo"></param>
        public AppActivityRequest(IRequestServerInfo server, IRequestApplicationInfo application, AppActivityRequestJson appRequestInfo) : base(server, application)
        {
            appActivityRequestInfo = appRequestInfo;
        }

        /// <summary>
        /// Get the request body.
        /// </summary>
        /// <returns></returns>
        public override AppActivityRequestJson GetRequestModel()
        {
            // One reading of the clock is reused so that Sent and both durations refer to the same
            // instant.
            DateTime timeNow = DateTime.Now;

            var protActivity = appActivityRequestInfo.Protect;

            if (protActivity != null)
            {
                protActivity.Sent = timeNow;
                // This is set only when Protect data is present. It measures from the last 200
                // response: a last update at 10:00:00 and a current time of 10:00:45 give 45000.
                appActivityRequestInfo.MillisecondsSinceLastUpdate = (long)(timeNow - this.Application.AppActivityLastUpdate).TotalMilliseconds;
            }

            // A timestamp still at DateTime.MinValue counts as no send recorded, because only the
            // 200 and 204 branches below set it.
            if (this.Application.AppActivityLastSent > DateTime.MinValue)
            {
                appActivityRequestInfo.Inventory.ActivityDurationMs = (long)(timeNow - this.Application.AppActivityLastSent).TotalMilliseconds;
            }
            else
            {
                // With no earlier send to measure from, the first report uses a fixed 30,000 ms
                // duration.
                appActivityRequestInfo.Inventory.ActivityDurationMs = 30_000;
            }

            return appActivityRequestInfo;
        }

        /// <summary>
        /// Process the Http response message.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // This synchronous version blocks on the async handler, so both paths share one status
            // mapping.
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Process the Http response message async.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var teamServerResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);
            // Codes not listed here keep whatever status the TeamServerResponse constructor gives
            // them.
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    await LookForAppUpdates(teamServerResponse, response).ConfigureAwait(false);
                    break;
                case HttpStatusCode.NoContent:
                    teamServerResponse.Status = ResponseStatus.Success;
                    // A 204 moves only LastSent and not LastUpdate, so MillisecondsSinceLastUpdate
                    // keeps growing until a 200 arrives.
                    this.Application.AppActivityLastSent = DateTime.Now;
                    break;
                case HttpStatusCode.Conflict:
                case HttpStatusCode.Gone:
                    teamServerResponse.Status = ResponseStatus.AppArchived;
                    // The archived state is stored on the application itself as well as on this
                    // response.
                    this.Application.Status = Common.SensorsMessages.ApplicationStatus.Archived;
                    Common.Logs.Logging.LogInfo(() => $"TeamServer returned {response.StatusCode} for application '{Application.VirtualPath}'. This agent will not send further data for this application until the agent or server is restarted.");
                    break;
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.InternalServerError:
                    teamServerResponse.Status = ResponseStatus.Failure;
                    break;
                default:
                    break;
            }
            // This check runs after the switch, so an authentication error code replaces any
            // status the switch set.
            if (Utilities.HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                teamServerResponse.Status = ResponseStatus.AuthenticationError;
            }

            return teamServerResponse;
        }

        /// <summary>
        /// Check the response body for app updates and reprocess the application if there is new data.
        /// </summary>
        /// <param name="teamServerResponse"></param>
        /// <param name="httpResponse"></param>
        private async Task LookForAppUpdates(TeamServerResponse teamServerResponse, TelrarioHttpResponseMessage httpResponse)
        {
            // Status and both timestamps are set before the first await; the caller awaits the
            // body read and settings comparison before it returns.
            teamServerResponse.Status = ResponseStatus.Success;

            // Keep track of the last time an app update was sent
            this.Application.AppActivityLastUpdate = DateTime.Now;
            this.Application.AppActivityLastSent = DateTime.Now;

            try
            {
                // If the read fails, the method logs and returns. The status stays Success and
                // both timestamps stay advanced, but the settings are left unchanged.
                teamServerResponse.ResponseBody = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Common.Logs.Logging.LogError($"Could not read AppActivity response for {this.Application.AppName}. Error: {ex}");
                return;
            }
            
            // An empty or null body counts as a success with no settings change.
            if (!string.IsNullOrEmpty(teamServerResponse.ResponseBody))
            {
                try
                {
                    var response = Common.Utilities.JsonUtil.DeserializeObject<AppCreateResponse>(teamServerResponse.ResponseBody);
                    // Settings are replaced only when the server sends some and they differ from
                    // the current ones. The comparison uses the server's settings before the local
                    // endorsed session id is added to them.
                    if (response?.Settings != null && !response.Settings.Equals( this.Application.CreationSettings))
                    {
                        Common.Logs.Logging.LogInfo($"Application settings for {Application.AppName} have been updated in TeamSever.  Agent settings will be updated shortly.");  
                        // The local endorsed session id is copied into the new settings, and
                        // Assess settings are created if they are absent, so that replacing the
                        // settings keeps the id.
                        if(!string.IsNullOrEmpty(this.Application.EndorsedSessionId))
                        {
                            if(response.Settings.Assess == null)
                                response.Settings.Assess = new AppAssessSettings();
                            response.Settings.Assess.EndorsedSessionId = Application.EndorsedSessionId;
                        }                 
                        Application.CreationSettings = response.Settings;
                        // The config version is raised only after the new settings are assigned,
                        // so anything that reacts to the version change sees the new settings.
                        Application.IncrementConfigVersion();
                    }
                }
                catch (Newtonsoft.Json.JsonException ex)
                {
                    // Malformed JSON is logged, the settings stay as they were, and the status
                    // stays Success.
                    Common.Logs.Logging.LogError($"Could not deserialize AppActivity response for {this.Application.AppName}. Error: {ex}");
                }
            }
        }
    }
}
