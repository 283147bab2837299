/*
 * Builds the application activity payload for TeamServer and interprets TeamServer's reply.
 * GetRequestModel stamps the shared activity object with elapsed times taken from the
 * application's last-update and last-sent timestamps. ProcessHttpResponse maps the HTTP status to
 * a ResponseStatus. On 200 it reads the body, and when the returned settings differ from the value
 * source's current creation settings, it pushes them into the value source, carrying over the
 * application's endorsed session id. Successful replies refresh those timestamps, and the next
 * GetRequestModel call reads them back.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using NLog;
using Newtonsoft.Json;
using System;
using DalteNo.Logs;
using System.Net;
using System.Net.Http;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.ResponseProcessor;
using Telrario.TeamServer.Utilities;
using DalteNo.Configurations.Internals.ValueSources;
using System.Threading.Tasks;
using DalteNo.TeamServerMessages;

namespace Telrario.TeamServer.Requests
{
    /// <summary>
    /// Sends the application activity request to TeamServer
    /// </summary>
    public class AppActivityRequest : JsonTeamServerBaseRequest<AppActivityRequestJson>
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AppActivityRequest));

        /// <summary>
        /// The same instance is changed and returned by every GetRequestModel call, so its timing
        /// fields always reflect the most recent build.
        /// </summary>
        private readonly AppActivityRequestJson _appActivity;

        /// <summary>
        /// Source of the current app creation settings, compared against and replaced from settings
        /// in a 200 reply.
        /// </summary>
        private readonly ITeamServerValueSource _tsValueSource;

        /// <inheritdoc />
        public override string ServicePath { get { return "/Telrario/api/ng/activity/application"; } }

        /// <inheritdoc />
        public override bool RequiresPreflight => false;

        /// <summary>
        /// Add the reply to correct application
        /// </summary>
        /// <param name="server"></param>
        /// <param name="appRequestInfo"></param>
        /// <param name="application"></param>
        /// <param name="tsValueSource"></param>
        public AppActivityRequest(
            IRequestServerInfo server,
            SensorsApplicationInfo application,
            AppActivityRequestJson appRequestInfo,
            ITeamServerValueSource tsValueSource)
            : base(server, application)
        {
            _appActivity = appRequestInfo;
            _tsValueSource = tsValueSource;
        }

        /// <summary>
        /// Gets the request model
        /// </summary>
        /// <returns></returns>
        public override AppActivityRequestJson GetRequestModel()
        {
            // This is local time, not UTC. It matches the timestamps it is subtracted from, which
            // this code also sets with DateTime.Now.
            var utcNow = System.DateTime.Now;

            if (this._appActivity.Protect != null)
            {
                this._appActivity.Protect.Sent = utcNow;
            }

            // With no application the value is 1. Otherwise it is the gap since the last 200
            // reply; for example, last update 10:00:00.000 and now 10:00:02.500 gives 2500.
            this._appActivity.MillisecondsSinceLastUpdate = this.Application == null ? 1 : (long)((utcNow - this.Application.AppActivityLastUpdate).TotalMilliseconds);

            if (this._appActivity.Inventory != null)
            {
                // A recorded last-sent time gives the real activity duration; without one, or when
                // it is still DateTime.MinValue, the duration falls back to 30000 ms.
                if ((this.Application?.AppActivityLastSent != null) && (this.Application.AppActivityLastSent > DateTime.MinValue))
                {
                    this._appActivity.Inventory.ActivityDurationMs = (long)((DateTime.Now - this.Application.AppActivityLastSent).TotalMilliseconds);
                }
                else
                {
                    this._appActivity.Inventory.ActivityDurationMs = 30000;
                }
            }

            return this._appActivity;
        }

        /// <summary>
        /// Processes the TeamServer HTTP response.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            // The result starts with the response's status code, reason and URI. Codes not handled
            // below leave Status as the constructor set it, unless the authentication check
            // applies.
            TeamServerResponse result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            try
            {
                switch (response.StatusCode)
                {
                    //if successful, we want to handle the settings.
                    case HttpStatusCode.OK:
                        // The 200 path sets Success, refreshes both timestamps and may replace the
                        // app creation settings.
                        await ProcessAppActivityWithNewSettings(result, response).ConfigureAwait(false);
                        break;

                    //if no-content is returned, then there is nothing to be updated in TeamServer.
                    case HttpStatusCode.NoContent:
                        // 204 refreshes only the last-sent time, not the last-update time.
                        // MillisecondsSinceLastUpdate therefore keeps growing until a 200 arrives.
                        result.Status = ResponseStatus.Success;
                        if (Application != null)
                        {
                            Application.AppActivityLastSent = DateTime.Now;
                        }
                        break;

                    default:
                        //set the status for known error codes (this deals with bad requests and internal server errors in TeamServer)
                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.NotFound:
                            case HttpStatusCode.Conflict:
                            case HttpStatusCode.Gone:
                                {
                                    //potentially archived
                                    var archiveResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                    // 404, 409 and 410 count as archived only when the helper
                                    // accepts the status together with the body. Otherwise another
                                    // attempt is requested.
                                    if (TeamServerArchiveResponseHelper.IsValidArchivedTelrarioHttpResponse(response.StatusCode, archiveResponse))
                                    {
                                        result.Status = ResponseStatus.AppArchived;
                                    }
                                    else
                                    {
                                        result.Status = ResponseStatus.RetryNeeded;
                                    }
                                }
                                break;
                            case HttpStatusCode.InternalServerError:
                            case HttpStatusCode.BadRequest:
                                // Bad requests and server errors are final failures rather than
                                // retries.
                                result.Status = ResponseStatus.Failure;
                                break;
                        }
                        break;
                }

                //need to validate the version / agent configuration being used
                if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
                {
                    result.Status = ResponseStatus.AuthenticationError;
                }
            }
            catch (Exception e)
            {
                result = null;
                throw e;
            }

            return result;
        }

        /// <summary>
        /// Handle post success settings update
        /// </summary>
        /// <param name="result"></param>
        /// <param name="response"></param>
        private async Task ProcessAppActivityWithNewSettings(TeamServerResponse result, TelrarioHttpResponseMessage response)
        {
            // Success is set before the body is read, so a body that fails to deserialize still
            // leaves the response marked successful.
            result.Status = ResponseStatus.Success;
            if (Application != null)
            {
                Application.AppActivityLastUpdate = DateTime.Now;
                Application.AppActivityLastSent = DateTime.Now;
            }

            //deserialize the updated application settings from TeamServer
            result.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // An empty or null body means the settings are left unchanged.
            if (!string.IsNullOrEmpty(result.ResponseBody))
            {
                try
                {
                    var appActivityResponse = JsonUtil.DeserializeObject<AppCreateResponse>(result.ResponseBody);
                    if (appActivityResponse != null)
                    {
                        // The comparison yields false only when Settings is non-null and differs.
                        // Null settings, or settings equal to the current ones, cause no update.
                        if (appActivityResponse.Settings?.Equals(_tsValueSource.AppCreationSettings) == false)
                        {
                            Logger.Info("Application settings for " + Application?.AppName + " have been updated in TeamServer.  Agent settings will be updated to match.");
                            //can't remove a session through app activity request.  need to carry over endorsed session until app create request
                            if (Application?.EndorsedSessionId != null
                                && !string.IsNullOrEmpty(Application.EndorsedSessionId))
                            {
                                // Assess is created when absent so the endorsed session id has
                                // somewhere to go. Otherwise the update at 193 would drop the
                                // session held by the application.
                                if (appActivityResponse.Settings.Assess == null)
                                {
                                    appActivityResponse.Settings.Assess = new AppAssessSettings();
                                }
                                appActivityResponse.Settings.Assess.EndorsedSessionId = Application.EndorsedSessionId;
                            }

                            // Replaces the value source's creation settings with the ones
                            // TeamServer returned, including the carried-over session id.
                            _tsValueSource.UpdateAppCreationSettings(appActivityResponse.Settings);
                        }
                    }
                }
                catch (JsonException exception)
                {
                    // Deserialization errors are logged and swallowed. The caller still gets the
                    // Success status and the raw body.
                    string error = "Could not deserialize AppActivity response.";
                    Logger.Error(exception, error);
                    Logger.Error("Application name: " + Application?.AppName);
                }
            }
        }
    }
}
