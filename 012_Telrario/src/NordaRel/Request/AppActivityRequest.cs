namespace NordaRel.Request
{
    using System;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using DalteNo.Policy;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.AppUpdate;
    using DalteNo.Utilities;

    /// <summary>
    /// Used to update the time of last activity for an application with the server
    /// </summary>
    public class AppActivityRequest : ITeamServerRequest
    {
        /// <summary>
        /// Holds the activity sent with this request; the timing fields on it are overwritten each
        /// time the body is built.
        /// </summary>
        public AppActivityRequestJson AppActivity { get; set; }

        /// <summary>
        /// Once set, the body is cached and reused, so later changes to AppActivity are not
        /// reflected in it.
        /// </summary>
        public string RequestBody { get; set; }

        /// <summary>
        /// Main constructor
        /// </summary>
        /// <param name="server"><inheritdoc cref="ITeamServerRequest(IRequestServerInfo, IRequestApplicationInfo)"/></param>
        /// <param name="application"><inheritdoc cref="ITeamServerRequest(IRequestServerInfo, IRequestApplicationInfo)"/></param>
        /// <param name="appRequestInfo">Object containing activity data to be sent to TeamServer</param>
        public AppActivityRequest(IRequestServerInfo server, IRequestApplicationInfo application, AppActivityRequestJson appRequestInfo) :
            base(server, application)
        {
            AppActivity = appRequestInfo;
        }

        /// <summary>
        /// Returns the Content-Type for the request body
        /// </summary>
        /// <returns>The content-type, ready to insert into HTTP headers</returns>
        public override string GetContentType()
        {
            return "application/json";
        }

        /// <summary>
        /// Serializes the activity data into the request body
        /// </summary>
        private void GenerateRequestBody() 
        {
             // A null activity serializes to an empty JSON object rather than the text "null".
             RequestBody = AppActivity == null  ? "{}" : JsonUtil.SerializeObject(AppActivity);
        }

        /// <summary>
        /// Gets the string for the request body
        /// </summary>
        /// <returns>The request body</returns>
        public override byte[] GetRequestBody()
        {
            // One timestamp is taken so the Defend sent time and both duration fields are computed
            // from the same instant.
            DateTime now = DateTime.Now;

            // AppActivity is dereferenced here and below without a null check, so this method
            // needs a non-null activity even though the body builder tolerates null.
            if (AppActivity.Defend != null) 
            {
                AppActivity.Defend.Sent = now;
            }

            //used by TS as a general indication of any activity 
            AppActivity.MillisecondsSinceLastUpdate = (long) (now - Application.AppActivityLastUpdate).TotalMilliseconds;

            //Used by TS to calculate the rate of activity
            if (Application.AppActivityLastSent > DateTime.MinValue)
            {
                // Example: a previous send at 12:00:00 and now at 12:00:45 gives 45000 ms.
                AppActivity.Inventory.ActivityDurationMs = (long)(now - Application.AppActivityLastSent).TotalMilliseconds;
            }
            else 
            {
                //special case when this activity is the first one to ensure a non-zero rate is calculated (alternatively could just skip some data in TS)
                AppActivity.Inventory.ActivityDurationMs = 30 * 1000;
            }

            // The timing fields above are updated on every call, but the body is serialized only
            // on the first call, so a retry resends the first call's values.
            if (string.IsNullOrEmpty(RequestBody))
            {
                GenerateRequestBody();
            }
            return Encoding.UTF8.GetBytes(RequestBody);
        }

        /// <summary>
        /// Gets the service path to use when sending this request to the TeamServer
        /// </summary>
        /// <returns>The service path</returns>
        public override string GetServicePath()
        {
            return "/Telrario/api/ng/activity/application";
        }

        #region Prelimary Validation requests
        /// <summary>
        /// Not implemented
        /// </summary>
        /// <param name="key">Not Implemented</param>
        /// <returns>Not Implemented</returns>
        /// <exception cref="NotImplementedException">Thrown if called</exception>
        public override object GetPreflightObject(int key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns false
        /// </summary>
        /// <returns>False, this is not a secured operation</returns>
        public override bool RequiresPreflight()
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Process the response for the application activity
        /// </summary>
        /// <param name="response">The HTTP response from sending this application activity</param>
        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            return ProcessHttpResponseAsync(response).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Process the response for the application activity
        /// </summary>
        /// <param name="response">The HTTP response from sending this application activity</param>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);

            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                tsResponse.Status = ResponseStatus.Success;
                // A 204 counts as a send but not as an update, so only the sent time moves;
                // MillisecondsSinceLastUpdate keeps growing until a 200 arrives.
                Application.AppActivityLastSent = DateTime.Now;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                tsResponse.Status = ResponseStatus.Success;
                Application.AppActivityLastUpdate = DateTime.Now;
                Application.AppActivityLastSent = DateTime.Now;
                tsResponse.ResponseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);


                if (!string.IsNullOrEmpty(tsResponse.ResponseBody))
                {
                    try
                    {
                        // A 200 body carries the application's current settings; a change is
                        // adopted and the config version bumped so the agent reloads them.
                        AppCreateResponse appResponseDTM = JsonUtil.DeserializeObject<AppCreateResponse>(tsResponse.ResponseBody);
                        // Only JsonException is caught here; a body without settings changes nothing.
                        if(appResponseDTM?.Settings != null && !appResponseDTM.Settings.Equals(Application.CreationSettings))
                        {
                            Logging.LogAlways(LoggingLevel.Warn, $"Application settings for {Application.AppName} have been updated in TeamSever.  Agent settings will be updated shortly.");
                            Application.CreationSettings = appResponseDTM.Settings;
                            Application.IncrementConfigVersion();
                        }
                    }
                    catch (Newtonsoft.Json.JsonException jse)
                    {
                        Logging.LogError($"Could not deserialize AppActivity response for {Application.AppName}. Error: {jse}");
                    }
                }
            }
            // This chain is separate from the one above, so a 200 or 204 falls through these
            // checks without changing the status already set.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                tsResponse.Status = ResponseStatus.AppArchived;
                // Marking the application archived is what stops further data for it, as the log
                // line states.
                Application.Status = DalteNo.SensorsMessages.ApplicationStatus.Archived;
                Logging.LogInfo($"TeamServer returned {response.StatusCode} for application '{Application.VirtualPath}'. This agent will not send further data for this application until the agent or server is restarted.");
            }
            else if (ITeamServerRequest.IsAuthenticationError(response.StatusCode))
            {
                tsResponse.Status = ResponseStatus.AuthenticationError;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Gone || response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
            {
                // Other unlisted codes leave the status at whatever TeamServerResponse defaults
                // to.
                tsResponse.Status = ResponseStatus.Failure;
            }
            return tsResponse;       
        }
    }
}
