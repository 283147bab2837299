/*
 * Builds the periodic application activity message for the TeamServer activity endpoint and
 * interprets the reply. GetRequestModel stamps the stored activity object with durations taken
 * from two timestamps kept on Application. ProcessHttpResponseAsync moves those timestamps forward
 * according to the status code, so each reply shapes the durations reported in the next request. A
 * 200 reply may carry new creation settings, which replace the application's stored settings and
 * bump its config version. A 409 reply marks the application archived.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using Newtonsoft.Json;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;

namespace NordaRel.Requests
{
    public class AppActivityRequest : JsonTeamServerBaseRequest<AppActivityRequestJson>
    {
        /// <summary>
        /// The one activity object given at construction; each GetRequestModel call overwrites its
        /// timing fields in place and returns that same instance.
        /// </summary>
        private readonly AppActivityRequestJson _appActivity;
        public override string ServicePath => @"/Telrario/api/ng/activity/application";

        public override bool RequiresPreflight => false;

        public AppActivityRequest(IRequestServerInfo server, IRequestApplicationInfo application, AppActivityRequestJson appRequestInfo) : base(server, application)
        {
            _appActivity = appRequestInfo;
        }

        public override AppActivityRequestJson GetRequestModel()
        {
            // Captured once so Protect.Sent and both durations are measured against the same
            // instant.
            DateTime now = DateTime.Now;

            if (_appActivity.Protect != null)
            {
                _appActivity.Protect.Sent = now;
            }

            // AppActivityLastUpdate moves only on a 200 reply, so after a run of 204 replies this
            // keeps growing; if the last 200 came 90 s ago, this is 90000.
            _appActivity.MillisecondsSinceLastUpdate = (long)(now - Application.AppActivityLastUpdate).TotalMilliseconds;

            // If we've sent an activity update previously, then we want to set the duration to the amount of
            // time that's passed since we sent.  This will generally be not be less than 30 seconds, but could be
            // more likely if there are issues sending the message.
            if (Application.AppActivityLastSent > DateTime.MinValue)
            {
                // DateTime.MinValue means no 200 or 204 reply has been recorded yet; if the last
                // one came 45 s ago, this gives 45000.
                _appActivity.Inventory.ActivityDurationMs = (long)(now - Application.AppActivityLastSent).TotalMilliseconds;
            }
            else
            {
                // Until a reply is recorded, the report uses a fixed 30000 ms window.
                _appActivity.Inventory.ActivityDurationMs = 30000L; // 30 sec -> ms
            }

            return _appActivity;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // Blocks on the async version so both entry points share one status mapping.
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            TeamServerResponse teamServerResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);
            // A 204 confirms receipt without a body, so only the send time advances and
            // MillisecondsSinceLastUpdate keeps counting from the last 200.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                teamServerResponse.Status = ResponseStatus.Success;
                Application.AppActivityLastSent = DateTime.Now;
            } else if (response.StatusCode == HttpStatusCode.OK)
            {
                teamServerResponse.Status = ResponseStatus.Success;
                // A 200 resets both clocks and may carry settings in its body.
                Application.AppActivityLastUpdate = DateTime.Now;
                Application.AppActivityLastSent = DateTime.Now;
                teamServerResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!string.IsNullOrEmpty(teamServerResponse.ResponseBody))
                {
                    // Deserialize and update settings
                    try
                    {
                        AppCreateResponse settingsResponse = JsonUtil.DeserializeObject<AppCreateResponse>(teamServerResponse.ResponseBody);
                        // Settings are replaced only when present and unequal to the current ones,
                        // so repeated identical replies cause no version bump.
                        if (settingsResponse?.Settings != null && !settingsResponse.Settings.Equals(Application.CreationSettings))
                        {
                            Logging.LogAlways(() => $"Application settings for {Application.AppName} have been updated in TeamSever.  Agent settings will be updated shortly.");
                            Application.CreationSettings = settingsResponse.Settings;
                            Application.EndorsedSessionId = settingsResponse.Settings?.Assess?.EndorsedSessionId;
                            Application.IncrementConfigVersion();
                        }
                    }
                    catch (JsonException e)
                    {
                        // A malformed body is logged and swallowed; the reply still counts as
                        // Success, and both timestamps stay advanced.
                        Logging.LogError($"Could not deserialize AppActivity response for {Application.AppName}. Error: {e}");
                    }
                }
            }

            // This is a separate chain, but 200 and 204 match none of its branches, so their
            // Success status stands.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                teamServerResponse.Status = ResponseStatus.AppArchived;
                Application.Status = ApplicationStatus.Archived;
                Logging.LogInfo($"TeamServer returned {response.StatusCode} for application '{Application.VirtualPath}'. This agent will" +
                    " not send further data for this application until the agent or server is restarted.");
            }
            else if (IsAuthenticationError(response.StatusCode))
            {
                teamServerResponse.Status = ResponseStatus.AuthenticationError;
            }
            else if (response.StatusCode == HttpStatusCode.Gone ||
                     response.StatusCode == HttpStatusCode.InternalServerError)
            {
                teamServerResponse.Status = ResponseStatus.Failure;
            }

            return teamServerResponse;
        }
    }
}
