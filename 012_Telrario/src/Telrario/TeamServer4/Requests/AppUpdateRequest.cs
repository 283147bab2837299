/*
 * Sends an application update object to the server, gated by a preflight step. The constructor
 * fixes a data string from the update's timestamp and the current epoch time and hashes it once.
 * This keeps the preflight message's Data and GetDataHash describing the same value for the
 * lifetime of the request. A 204 reply is the only success.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using Telrario.TeamServer4.Utilities;

namespace Telrario.TeamServer4.Requests
{
    public class AppUpdateRequest : JsonTeamServerBaseRequest<ApplicationUpdateDTM>
    {
        private readonly ApplicationUpdateDTM _appUpdate;
        private readonly string _agentLanguage;
        /// <summary>
        /// Format is "&lt;Timestamp&gt;,&lt;epoch time at construction&gt;". Building it in the
        /// constructor rather than at send time keeps it stable between the preflight and the send.
        /// </summary>
        private readonly string _dataToHash;
        private readonly long _hash;

        public AppUpdateRequest(IRequestServerInfo server, IRequestApplicationInfo application, ApplicationUpdateDTM appUpdate, string agentLanguage)
            : base(server, application)
        {
            _appUpdate = appUpdate;
            _agentLanguage = agentLanguage;
            _dataToHash = $"{_appUpdate.Timestamp},{DateTimeUtil.ConvertToEpochTime(DateTime.Now)}";
            // Computed once from _dataToHash and returned unchanged by GetDataHash.
            _hash = HashUtil.CalculateSHA1Hash(_dataToHash);
        }

        public override string ServicePath => "/Telrario/api/ng/update/application";
        /// <summary>
        /// True means this request must answer GetPreflightObject and GetDataHash, which the base
        /// class leaves throwing NotImplementedException; both are overridden here.
        /// </summary>
        public override bool RequiresPreflight => true;

        public override ApplicationUpdateDTM GetRequestModel()
        {
            return _appUpdate;
        }

        public override PreflightMessageDTM GetPreflightObject(int key)
        {
            // key is the position assigned by the caller; PreflightRequest passes each request's
            // index in its batch.
            return new PreflightMessageDTM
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
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Any other code, including 200, leaves Status as constructed unless it is an
            // authentication error.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                result.Status = ResponseStatus.Success;
            }
            else if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                result.Status = ResponseStatus.AuthenticationError;
            }

            return result;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            // Wraps the synchronous mapping in a completed task; no content is read.
            return await Task.FromResult(ProcessHttpResponse(response));
        }

        public override long GetDataHash()
        {
            return _hash;
        }

    }
}
