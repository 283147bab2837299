/*
 * Sends one finding to the server, gated by a preflight step. The preflight message identifies the
 * finding by its rule id and its own hash. The body sent later is a copy of the finding extended
 * with the application's endorsed session id. A 204 reply is success, and an authentication code
 * overrides it.
 */
using System.Net;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utilities;
using Telrario.TeamServer4.Utilities;

namespace Telrario.TeamServer4.Requests
{
    public class TraceRequest : JsonTeamServerBaseRequest<FindingDTM>
    {
        private readonly FindingDTM _trace;
        private readonly IAgentLangUtil _agentLangUtil;

        public TraceRequest(IRequestServerInfo server, IRequestApplicationInfo application, FindingDTM trace, IAgentLangUtil agentLangUtil)
            : base(server, application)
        {
            _trace = trace;
            _agentLangUtil = agentLangUtil;
        }

        public override string ServicePath => "/Telrario/api/ng/traces";
        /// <summary>
        /// True, so a preflight batch calls GetPreflightObject on this request, and GetDataHash is
        /// overridden below.
        /// </summary>
        public override bool RequiresPreflight => true;

        public string RuleId => _trace.RuleId;

        public override long GetDataHash()
        {
            // The hash comes from the finding itself, unlike AppUpdateRequest, which computes its
            // own.
            return _trace.Hash;
        }

        public override FindingDTM GetRequestModel()
        {
            // Builds a fresh copy on each call, so adding the session id does not change the
            // caller's finding.
            return new FinalFindingDTM(_trace)
            {
                EndorsedSessionId = Application.EndorsedSessionId
            };
        }

        /// <summary>
        /// Data joins rule id and hash with a comma: rule id "r1" with hash 42 gives "r1,42". The
        /// routes travel with the preflight message as well.
        /// </summary>
        public override PreflightMessageDTM GetPreflightObject(int key)
        {
            return new PreflightMessageDTM
            {
                Code = "TRACE",
                Key = key,
                AppName = Application.AppName,
                AppPath = Application.VirtualPath,
                AppVersion = Application.VersionTag,
                AppLanguage = _agentLangUtil.GetAgentLanguage(),
                Data = $"{_trace.RuleId},{GetDataHash()}",
                Routes = _trace.Routes,
                EndorsedSessionId = Application.EndorsedSessionId
            };
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var result = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                result.Status = ResponseStatus.Success;
            }

            // Checked after the success test, so an authentication code replaces any status set
            // before it.
            if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
            {
                result.Status = ResponseStatus.AuthenticationError;
            }

            return result;
        }


        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            return await Task.FromResult(ProcessHttpResponse(response));
        }

        /// <summary>
        /// Adds a session_id member to the finding. The copy constructor lists each property by
        /// hand, so a property added to FindingDTM stays at its default in the copy unless it is
        /// copied here too.
        /// </summary>
        private class FinalFindingDTM : FindingDTM
        {
            [DataMember(Name = "session_id")]
            public string EndorsedSessionId { get; set; }

            public FinalFindingDTM(FindingDTM findingDtm)
            {
                ApplicationName = findingDtm.ApplicationName;
                Events = findingDtm.Events;
                Evidence = findingDtm.Evidence;
                Hash = findingDtm.Hash;
                Properties = findingDtm.Properties;
                Request = findingDtm.Request;
                Routes = findingDtm.Routes;
                RuleId = findingDtm.RuleId;
                Tags = findingDtm.Tags;
                Version = findingDtm.Version;
            }
        }

    }
}
