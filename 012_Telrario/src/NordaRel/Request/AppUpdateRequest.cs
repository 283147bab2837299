namespace NordaRel.Request
{
    using System;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.AppUpdate;
    using DalteNo.TeamServerMessages.Details;
    using DalteNo.Utilities;

    /// <summary>
    /// Sends an application update, such as discovered assemblies, and requires a preflight before
    /// sending.
    /// </summary>
    public class AppUpdateRequest : ITeamServerRequest
    {
        private const string SERVICE_PATH = "/Telrario/api/ng/update/application";
        private ApplicationUpdateDTM _appUpdate;

        /// <summary>
        /// Records which update object was last serialized, so the caller can tell what was
        /// actually sent.
        /// </summary>
        public ApplicationUpdateDTM UpdateSent { get; private set; }

        public AppUpdateRequest(IRequestServerInfo server, IRequestApplicationInfo application, ApplicationUpdateDTM appUpdate)
            : base(server, application)
        {
            _appUpdate = appUpdate;
        }

        /// <summary>
        /// Gets the Content-Type for the request body
        /// </summary>
        /// <returns>The content-type, ready to insert into HTTP headers</returns>
        public override string GetContentType()
        {
            return "application/json";
        }

        /// <summary>
        /// Gets the string for the request body
        /// </summary>
        /// <returns>The request body</returns>
        public override byte[] GetRequestBody()
        {
            // Set before serializing, so it is assigned even if serialization then throws.
            UpdateSent = _appUpdate;
            return Encoding.UTF8.GetBytes(JsonUtil.SerializeObject(_appUpdate));
        }

        /// <summary>
        /// Gets the service path to use when sending this request to the TeamServer
        /// </summary>
        /// <returns>The service path</returns>
        public override string GetServicePath()
        {
            return SERVICE_PATH;
        }

        /// <summary>
        /// Gets a preflight object for the app update method
        /// </summary>
        /// <param name="key">The key for validating the response</param>
        /// <returns>Preflight message</returns>
        public override object GetPreflightObject(int key)
        {
            // The preflight data pairs the last assembly-found time with the current time, both as
            // epoch values, joined by a comma.
            DateTime latestTime = Application.GetLastAssemblyFoundTime();

            PreflightMessageDTM appUpdatePreflight = new PreflightMessageDTM
            {
                Code = "APPUPDATE",
                Key = key,
                AppName = Application.AppName,
                AppVersion = Application.VersionTag,
                AppPath = Application.VirtualPath,
                AppLanguage = ".NET",
                Data = $"{DateTimeUtil.ConvertToEpochTime(latestTime)},{DateTimeUtil.ConvertToEpochTime(DateTime.Now)}"
            };
            return appUpdatePreflight;
        }

        /// <summary>
        /// Returns true
        /// </summary>
        /// <returns>True, app updates have a preflight</returns>
        public override bool RequiresPreflight()
        {
            return true;
        }

        /// <summary>
        /// Processes the response from sending an app update
        /// </summary>
        /// <param name="response">The HTTP response</param>
        public override TeamServerResponse ProcessHttpResponse(HttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestMessage.RequestUri);

            // Only a 204 counts as success; every other code keeps the default status.
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                tsResponse.Status = ResponseStatus.Success;
            }

            return tsResponse;
        }

        /// <summary>
        /// Processes the response from sending an app update
        /// </summary>
        /// <param name="response">The HTTP response</param>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(HttpResponseMessage response)
        {
            return await System.Threading.Tasks.Task.FromResult<TeamServerResponse>(ProcessHttpResponse(response));
        }
    }
}
