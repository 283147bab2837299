/*
 * Builds an application-activity report for a team server and turns the server's reply into a
 * ResponseStatus. GetRequestModel fills timing fields on the stored payload from the application's
 * last-update and last-sent timestamps. ProcessHttpResponse maps the HTTP status code to a status.
 * On a 200 reply it also reads the body as application settings and pushes changed settings into
 * the shared value source. Those timestamps are shared state: a 204 or 200 reply moves them
 * forward, which shortens the durations computed for the next request.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DalteNo.Configurations.Internals.Cloud;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.System;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Utilities;
using Newtonsoft.Json;
using NLog;
using ResponseStatus = DalteNo.ResponseStatus;

namespace Telrario.TeamServer.Requests
{
    public class AppActivityRequest : JsonTeamServerBaseRequest<AppActivityRequestJson>
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AppActivityRequest");

        /// <summary>
        /// The payload is changed in place and returned by GetRequestModel, so each call overwrites
        /// the timing fields set by the previous call.
        /// </summary>
        private readonly AppActivityRequestJson _appActivity;
        private readonly ITeamServerValueSource _tsValueSource;

        public override string ServicePath => "/Telrario/api/ng/activity/application";

        public override bool RequiresPreflight => false;

        public AppActivityRequest(
            IRequestServerInfo server,
            SensorsApplicationInfo application,
            AppActivityRequestJson appRequestInfo,
            ITeamServerValueSource tsValueSource) : base(server, application)
        {
            _appActivity = appRequestInfo;
            _tsValueSource = tsValueSource;
        }

        /// <summary>
        /// Creates a data model for the app activity.
        /// </summary>
        /// <returns>The data model for app activity</returns>
        public override AppActivityRequestJson GetRequestModel()
        {
            var receiptTime = DateTime.Now;
            if (_appActivity.Protect != null)
            {
                _appActivity.Protect.Sent = receiptTime;
            }

            // With no Application the value is 1. Otherwise it is the time since
            // AppActivityLastUpdate: an update 5.25 seconds before receiptTime gives 5250, with
            // any fraction of a millisecond cut off by the cast.
            _appActivity.MillisecondsSinceLastUpdate = Application == null ? 1 : (long)(receiptTime - Application.AppActivityLastUpdate).TotalMilliseconds;

            if (_appActivity.Inventory != null)
            {
                // A missing Application gives DateTime.MinValue, which the check below treats as
                // never sent.
                var timeSinceLastSend = Application?.AppActivityLastSent == null ?
                        DateTime.MinValue : Application.AppActivityLastSent;

                // If nothing has been sent yet, use a 30 second duration;
                // otherwise use how long it has been since the last send
                if (timeSinceLastSend <= DateTime.MinValue)
                {
                    _appActivity.Inventory.ActivityDurationMs = 30000;
                }
                else
                {
                    // For example, a last send 45 seconds before receiptTime gives 45000.
                    _appActivity.Inventory.ActivityDurationMs = (long)(receiptTime - Application.AppActivityLastSent).TotalMilliseconds;
                }
            }

            return _appActivity;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var toReturn = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            HttpStatusCode statusCode = response.StatusCode;

            // Both 400 and 500 map to Failure. Codes not listed here keep whatever status the
            // TeamServerResponse constructor assigned, unless the authentication check below
            // replaces it.
            if (statusCode == HttpStatusCode.BadRequest)
            {
                toReturn.Status = ResponseStatus.Failure;
            }
            else if (statusCode == HttpStatusCode.NotFound ||
                     statusCode == HttpStatusCode.Conflict || statusCode == HttpStatusCode.Gone)
            {
                // The body is read only for 404, 409 and 410. The helper uses the status and body
                // together to tell an archived application from a reply that should be retried.
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (TeamServerArchiveResponseHelper.IsValidArchivedTelrarioHttpResponse(response.StatusCode, responseBody))
                {
                    toReturn.Status = ResponseStatus.AppArchived;
                }
                else
                {
                    toReturn.Status = ResponseStatus.RetryNeeded;
                }
            }
            else if (statusCode == HttpStatusCode.NoContent)
            {
                // A 204 advances only AppActivityLastSent, so MillisecondsSinceLastUpdate keeps
                // growing until a 200 reply resets AppActivityLastUpdate.
                toReturn.Status = ResponseStatus.Success;

                if (Application != null)
                {
                    Application.AppActivityLastSent = DateTime.Now;
                }
            }
            else if (statusCode == HttpStatusCode.OK)
            {
                await ProcessAppActivityWithNewSettings(toReturn, response).ConfigureAwait(false);
            }
            else if (statusCode == HttpStatusCode.InternalServerError)
            {
                toReturn.Status = ResponseStatus.Failure;
            }

            // This runs after the branch chain, so an authentication error overrides any status
            // chosen above.
            if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                toReturn.Status = ResponseStatus.AuthenticationError;
            }

            return toReturn;
        }

        /// <summary>
        /// Tries to process the results from the app /activity endpoint and
        /// applies the application settings in the response when they changed.
        /// </summary>
        private async Task ProcessAppActivityWithNewSettings(TeamServerResponse result, TelrarioHttpResponseMessage response)
        {
            // Success is set before the body is read, so a body that fails to deserialize still
            // leaves the result marked as successful.
            result.Status = ResponseStatus.Success;

            if (Application != null)
            {
                // Both timestamps reset here, so the next request measures
                // MillisecondsSinceLastUpdate and ActivityDurationMs from this reply.
                Application.AppActivityLastUpdate = DateTime.Now;
                Application.AppActivityLastSent = DateTime.Now;
            }

            result.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // An empty body leaves the settings untouched.
            if (!string.IsNullOrEmpty(result.ResponseBody))
            {
                try
                {
                    // Deserialize the response body
                    AppCreateResponse appResponseJson = JsonUtil.DeserializeObject<AppCreateResponse>(result.ResponseBody);

                    if (appResponseJson != null)
                    {
                        var settings = appResponseJson.Settings;

                        // If the settings have changed, we want to let the agent know.
                        if (settings?.Equals(_tsValueSource.AppCreationSettings) == false)
                        {
                            Logger.Info("Application settings for " + Application?.AppName + " have been " +
                                "updated in TeamServer.  Agent settings will be updated to match.");

                            // Carry the application's endorsed session id over into the new assess settings.
                            if (Application?.EndorsedSessionId != null)
                            {
                                // An empty id is not copied. Assess is created when absent so the
                                // id has a place to go.
                                if (!string.IsNullOrEmpty(Application.EndorsedSessionId))
                                {
                                    if (appResponseJson.Settings.Assess == null)
                                    {
                                        appResponseJson.Settings.Assess = new AppAssessSettings();
                                    }

                                    appResponseJson.Settings.Assess.EndorsedSessionId = Application.EndorsedSessionId;
                                }
                            }

                            // The whole settings object replaces the one in the value source.
                            // Later replies are compared against it.
                            _tsValueSource.UpdateAppCreationSettings(appResponseJson.Settings);
                        }
                    }
                }
                catch (JsonException e)
                {
                    var msg = "Could not deserialize AppActivity response.";
                    Logger.Error(e, msg);
                    Logger.Error("Application name: " + Application?.AppName);
                }
            }
        }
    }
}
