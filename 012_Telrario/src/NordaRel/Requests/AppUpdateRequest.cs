/*
 * Sends an application-update model as JSON to the update endpoint, and this request goes through
 * preflight first. The constructor joins the model's timestamp with the current epoch time into
 * one string and hashes it once. The preflight message reuses that string as its Data, and
 * GetDataHash returns the same hash, so both describe the same request. Only 204 No Content is
 * marked as success.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;

namespace NordaRel.Requests
{
    public class AppUpdateRequest : JsonTeamServerBaseRequest<ApplicationUpdateDTM>
    {
        private readonly ApplicationUpdateDTM _appUpdate;

        private readonly string _agentLanguage;
        private readonly string _dataToHash;
        private readonly long _hash;

        public override string ServicePath => "/Telrario/api/ng/update/application";
        public override bool RequiresPreflight => true;

        public AppUpdateRequest(IRequestServerInfo server, IRequestApplicationInfo application, ApplicationUpdateDTM appUpdate, string agentLanguage) : base(server, application)
        {
            _appUpdate = appUpdate;
            _agentLanguage = agentLanguage;
            // Built once here rather than on each call, so the preflight Data and the hash always
            // come from the same clock reading. For example, a timestamp of 1000 and an epoch
            // value of 1700 give "1000,1700".
            _dataToHash = $"{_appUpdate.Timestamp},{DateTimeUtil.ConvertToEpochTime(DateTime.Now)}";
            _hash = HashUtil.CalculateSHA1Hash(_dataToHash);
        }

        public override ApplicationUpdateDTM GetRequestModel()
        {
            return _appUpdate;
        }
        public override DalteNo.TeamServerMessages.Details.PreflightMessageDTM GetPreflightObject(int key)
        {
            return new DalteNo.TeamServerMessages.Details.PreflightMessageDTM
            {
                Code = "APPUPDATE",
                Key = key,
                AppName = Application.AppName,
                AppVersion = Application.VersionTag,
                AppPath = Application.VirtualPath,
                AppLanguage = _agentLanguage,
                Data = _dataToHash,
                EndorsedSessionId = Application.EndorsedSessionId
            };
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Any other status, including 200, leaves Status as TeamServerResponse set it, because
            // this method does not assign it.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                tsResponse.Status = ResponseStatus.Success;
            }

            return tsResponse;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            // All the work is synchronous, so this only wraps the result of the sync path in an
            // already-completed task.
            return await Task.FromResult(ProcessHttpResponse(response));
        }

        public override long GetDataHash()
        {
            return _hash;
        }
    }
}
