/*
 * Sends a prepared application update to the TeamServer with a preflight message and maps the
 * reply to a TeamServerResponse status. The constructor builds a data string from the update's
 * timestamp and the current time and hashes it once. As a result, the preflight's Data and
 * GetDataHash describe the same value for the life of the request. The update object is sent
 * unchanged as the request body.
 */
using System.Net;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Utilities;
using NLog;

namespace Telrario.TeamServer.Requests {
    public class AppUpdateRequest : JsonTeamServerBaseRequest<ApplicationUpdateDTM> {
        public override string ServicePath => "/Telrario/api/ng/update/application";
        
        public override bool RequiresPreflight => true;

        private readonly ApplicationUpdateDTM _appUpdate;
        private readonly string _agentLanguage;
        private readonly string _dataToHash;
        private readonly long _hash;

        /// <summary>
        /// appUpdate must not be null, because its Timestamp is read here. A timestamp of 1000 and
        /// an epoch value of 1700 give the string "1000,1700", and the long returned by
        /// CalculateSHA1Hash for that string becomes _hash.
        /// </summary>
        public AppUpdateRequest(IRequestServerInfo server, SensorsApplicationInfo application, ApplicationUpdateDTM appUpdate, string agentLanguage) : base(server, application) {
            _appUpdate = appUpdate;
            _agentLanguage = agentLanguage;
            _dataToHash = $"{_appUpdate.Timestamp},{DateTimeUtil.ConvertToEpochTime(System.DateTime.Now)}";
            _hash = HashUtil.CalculateSHA1Hash(_dataToHash);
        }

        public override ApplicationUpdateDTM GetRequestModel() {
            return _appUpdate;
        }

        /// <summary>
        /// The caller's key is copied into the message alongside the fixed code APPUPDATE, the
        /// agent language given at construction and the same Data string that was hashed. The
        /// application fields are null when Application is null.
        /// </summary>
        public override PreflightMessageDTM GetPreflightObject(int key) {
            var preflight = new PreflightMessageDTM {
                Code = "APPUPDATE",
                Key = key,
                AppName = Application?.AppName,
                AppVersion = Application?.VersionTag,
                AppPath = Application?.VirtualPath,
                AppLanguage = _agentLanguage,
                Data = _dataToHash,
                EndorsedSessionId = Application?.EndorsedSessionId
            };

            return preflight;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response) {
            var resp = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            // Success here is 204, not 200 as for application creation.
            switch (response.StatusCode) {
                // 204 when success
                case HttpStatusCode.NoContent:
                    resp.Status = ResponseStatus.Success;
                    break;
                default:
                {
                    if (HttpResponseHelper.IsAuthenticationError(response.StatusCode)) {
                        resp.Status = ResponseStatus.AuthenticationError;
                        break;
                    }

                    // Statuses other than authentication errors and 404, 409 or 410 leave Status
                    // unassigned.
                    if (response.StatusCode != HttpStatusCode.NotFound &&
                        response.StatusCode != HttpStatusCode.Conflict &&
                        response.StatusCode != HttpStatusCode.Gone) {
                        break;
                    }

                    // check if it's an archived error (don't log extra information in that case)
                    if (TeamServerArchiveResponseHelper.IsValidArchivedTelrarioHttpResponse(response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false))) {
                        resp.Status = ResponseStatus.AppArchived;
                        break;
                    }

                    // Unlike application creation, a non-archived 404, 409 or 410 asks for a retry
                    // instead of failing, and nothing is logged.
                    resp.Status = ResponseStatus.RetryNeeded;
                    break;
                }
            }

            return resp;
        }

        public override long GetDataHash() {
            return _hash;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AppUpdateRequest));
    }

}
