using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.AppUpdate;
using System;
using System.Threading.Tasks;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// Performs the AppUpdate request with the teamserver.
    /// </summary>
    public class AppUpdateRequest : JsonTeamServerBaseRequest<ApplicationUpdateDTM>
    {
        private readonly ApplicationUpdateDTM appRequestInfo;

        /// <summary>
        /// creationDate and hash are fixed at construction. Every preflight and every GetDataHash
        /// call for this instance therefore returns the same values, even if the request is resent.
        /// </summary>
        private readonly string creationDate;
        private readonly string agentLanguage;
        private readonly long hash;
        /// <summary>
        /// Application Update specific service path
        /// </summary>
        public override string ServicePath => "/Telrario/api/ng/update/application";

        /// <summary>
        /// AppUpdate Requires preflight
        /// </summary>
        public override bool RequiresPreflight => true;

        /// <summary>
        /// Create AppUpdate request.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="application"></param>
        /// <param name="appUpdate"></param>
        /// <param name="agentLanguage"></param>
        public AppUpdateRequest(IRequestServerInfo server, IRequestApplicationInfo application, ApplicationUpdateDTM appUpdate, string agentLanguage) : base(server, application)
        {
            appRequestInfo = appUpdate;
            this.agentLanguage = agentLanguage;
            // The value joins the update's timestamp and the current epoch time, separated by a
            // comma. Two requests for the same update built at different moments get different
            // values.
            creationDate = $"{appRequestInfo.Timestamp},{Common.Utilities.DateTimeUtil.ConvertToEpochTime(DateTime.Now)}";
            // The SHA-1 of creationDate is exposed through GetDataHash for use in tracking.
            hash = Common.Utilities.HashUtil.CalculateSHA1Hash(creationDate);
        }

        /// <summary>
        /// Get the AppUpdate request body.
        /// </summary>
        /// <returns></returns>
        public override ApplicationUpdateDTM GetRequestModel()
        {
            return appRequestInfo;
        }

        /// <summary>
        /// Get the preflight object for this request.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public override Common.TeamServerMessages.Details.PreflightMessageDTM GetPreflightObject(int key)
        {
            // Data carries creationDate, which ties this preflight to the hash of this request.
            return new Common.TeamServerMessages.Details.PreflightMessageDTM
            {
                Code = "APPUPDATE",
                Key = key,
                AppName = Application.AppName,
                AppVersion = Application.VersionTag,
                AppPath = Application.VirtualPath,
                AppLanguage = agentLanguage,
                Data = creationDate,
                EndorsedSessionId = Application.EndorsedSessionId
            };
        }

        /// <summary>
        /// Process the Http response message.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var teamServerResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);
            switch (response.StatusCode)
            {
                // Only 204 counts as success here. A 200 or any other status keeps the default
                // status unless it is an authentication error.
                case System.Net.HttpStatusCode.NoContent:
                    teamServerResponse.Status = ResponseStatus.Success;
                    break;
                default:
                    if (Utilities.HttpResponseHelper.IsAuthenticationError(response.StatusCode))
                    {
                        teamServerResponse.Status = ResponseStatus.AuthenticationError;
                    }
                    break;
            }

            return teamServerResponse;
        }

        /// <summary>
        /// Process the Http response message async.
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            // The response is handled synchronously and then wrapped in a completed task.
            return await Task.FromResult(this.ProcessHttpResponse(response));
        }

        /// <summary>
        /// Gets the data hash code that can be used by the ApplicationTracking service to calculate a unique identifer code for this type of sent data.
        /// </summary>
        /// <returns>
        /// System.Int64.
        /// </returns>
        public override long GetDataHash()
        {
            return this.hash;
        }
    }
}
