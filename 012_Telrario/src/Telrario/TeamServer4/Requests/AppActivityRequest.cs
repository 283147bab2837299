/*
 * Reports an application's activity to the server and feeds any settings the server returns back
 * into the shared application info. GetRequestModel stamps timing fields on the caller's activity
 * object just before it is serialized, reading AppActivityLastUpdate and AppActivityLastSent from
 * Application. The response handler writes those same two timestamps, so each send's durations are
 * measured from the last reply that moved them. A 200 reply carries a settings body, a 204 reply
 * only advances the last-sent time, and 409 or 410 marks the application archived.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DalteNo.Logs;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using Telrario.TeamServer4.Utilities;
using DalteNo.SensorsMessages;

namespace Telrario.TeamServer4.Requests
{
    public class AppActivityRequest : JsonTeamServerBaseRequest<AppActivityRequestJson>
    {
        /// <summary>
        /// Supplied by the caller and changed in place on each GetRequestModel call, so the
        /// caller's object sees the new timing values too.
        /// </summary>
        private readonly AppActivityRequestJson _appActivity;

        public AppActivityRequest(IRequestServerInfo server, IRequestApplicationInfo application, AppActivityRequestJson appRequestInfo)
            : base(server, application)
        {
            _appActivity = appRequestInfo;
        }

        public override string ServicePath => "/Telrario/api/ng/activity/application";
        public override bool RequiresPreflight => false;


        public override AppActivityRequestJson GetRequestModel()
        {
            // update duration
            var timeNow = DateTime.Now;
            // Protect is optional; when present, its Sent time is the same timeNow the durations
            // below are measured against.
            if (_appActivity.Protect != null)
            {
                _appActivity.Protect.Sent = timeNow;
            }
            // AppActivityLastUpdate is set in this document only when a 200 reply arrives.
            // Example: a last update 12.5 s before timeNow gives 12500, and the long cast
            // truncates fractional milliseconds.
            _appActivity.MillisecondsSinceLastUpdate = (long)(timeNow - Application.AppActivityLastUpdate).TotalMilliseconds;
            // DateTime.MinValue means no reply has moved AppActivityLastSent yet, so a fixed 30000
            // ms is reported. Otherwise the real gap is used: a last send 45 s ago gives 45000.
            if (Application.AppActivityLastSent > DateTime.MinValue)
            {
                _appActivity.Inventory.ActivityDurationMs = (long)(timeNow - Application.AppActivityLastSent).TotalMilliseconds;
            }
            else
            {
                _appActivity.Inventory.ActivityDurationMs = 30000L;
            }
            return _appActivity;
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // Blocks on the async handler so both entry points share one mapping.
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Codes not listed, such as 404, leave Status as the constructor set it.
            switch (response.StatusCode)
            {
                case HttpStatusCode.NoContent:
                    // success
                    result.Status = ResponseStatus.Success;
                    // Only the last-sent time moves on 204. AppActivityLastUpdate is left alone,
                    // so MillisecondsSinceLastUpdate keeps growing until a 200 arrives.
                    Application.AppActivityLastSent = DateTime.Now;
                    break;
                case HttpStatusCode.OK:
                    //check for updates in the settings
                    await ProcessAppActivityWithNewSettings(result, response).ConfigureAwait(false);
                    break;
                case HttpStatusCode.Conflict:
                case HttpStatusCode.Gone:
                    result.Status = ResponseStatus.AppArchived;
                    // Application.Status is shared state, so the archived mark outlasts this
                    // request.
                    Application.Status = ApplicationStatus.Archived;
                    Logging.LogInfo(() => $"TeamServer returned {response.StatusCode} for application '{Application.VirtualPath}'. This agent will not send further data for this application until the agent or server is restarted.");
                    break;
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.InternalServerError:
                    result.Status = ResponseStatus.Failure;
                    break;
            }
            // Checked after the switch, so an authentication code overrides any status the switch
            // set.
            if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                result.Status = ResponseStatus.AuthenticationError;
            }
            return result;
        }

        /// <summary>
        /// Awaited by the caller, so ResponseBody and the settings are set before the result is
        /// returned.
        /// </summary>
        private async Task ProcessAppActivityWithNewSettings(TeamServerResponse result, TelrarioHttpResponseMessage response)
        {
            // A 200 counts as success even if the body is empty or cannot be parsed. Both
            // timestamps are reset so the next request's durations start from here.
            result.Status = ResponseStatus.Success;
            Application.AppActivityLastUpdate = DateTime.Now;
            Application.AppActivityLastSent = DateTime.Now;

            result.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!string.IsNullOrEmpty(result.ResponseBody))
            {
                try
                {
                    var createResponse = JsonUtil.DeserializeObject<AppCreateResponse>(result.ResponseBody);
                    // Settings are replaced only when the reply has them and they are not Equal to
                    // the current ones, so an unchanged reply does not bump the config version.
                    if (createResponse?.Settings != null && !createResponse.Settings.Equals(Application.CreationSettings))
                    {
                        Logging.LogInfo("Application settings for " + Application.AppName + " have been updated in TeamSever.  Agent settings will be updated shortly.");
                        // The endorsed session id is held locally and copied into the new assess
                        // settings, creating them if absent, so replacing the settings does not
                        // lose it.
                        if (!string.IsNullOrEmpty(Application.EndorsedSessionId))
                        {
                            if (createResponse.Settings.Assess == null)
                            {
                                createResponse.Settings.Assess = new AppAssessSettings();
                            }
                            createResponse.Settings.Assess.EndorsedSessionId = Application.EndorsedSessionId;
                        }
                        Application.CreationSettings = createResponse.Settings;
                        // Called only after the assignment, so the version moves only together
                        // with a real settings change.
                        Application.IncrementConfigVersion();
                    }
                }
                catch (JsonException e)
                {
                    // Only JSON errors are caught and logged; the result keeps Success and the raw
                    // ResponseBody.
                    Logging.LogError($"Could not deserialize AppActivity response for {Application.AppName}. Error: {e}");
                }
            }
        }
    }
}
