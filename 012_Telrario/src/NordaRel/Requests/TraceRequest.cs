/*
 * Sends a finding to the traces endpoint after a preflight. The preflight message identifies the
 * finding by its rule id and hash, and it carries the finding's routes. The body sent is a copy of
 * the finding that also carries the application's endorsed session id. GetDataHash returns the
 * hash stored on the finding itself. Only 204 No Content is marked as success.
 */
using System.Net;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using DalteNo.Utilities;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Finding;

namespace NordaRel.Requests
{
    public class TraceRequest : JsonTeamServerBaseRequest<FindingDTM>
    {
        private readonly FindingDTM _trace;
        public override string ServicePath => "/Telrario/api/ng/traces";
        public override bool RequiresPreflight => true;

        public string RuleId => _trace.RuleId;

        public TraceRequest(IRequestServerInfo server, IRequestApplicationInfo application, FindingDTM trace)
            : base(server, application)
        {
            _trace = trace;
        }

        public override long GetDataHash()
        {
            return _trace.Hash;
        }

        public override FindingDTM GetRequestModel()
        {
            // A fresh copy is made on each call, so the caller's finding is never changed.
            // Application must be non-null here.
            return new FinalFindingDTM(_trace)
            {
                EndorsedSessionId = Application.EndorsedSessionId
            };
        }

        public override PreflightMessageDTM GetPreflightObject(int key)
        {
            return new PreflightMessageDTM
            {
                Code = "TRACE",
                Key = key,
                AppName = Application.AppName,
                AppPath = Application.VirtualPath,
                AppVersion = Application.VersionTag,
                AppLanguage = (RuntimeUtil.IsNetCore() ? "dotnet-core" : ".NET"),
                Data = $"{_trace.RuleId},{GetDataHash()}",
                Routes = _trace.Routes,
                EndorsedSessionId = Application.EndorsedSessionId
            };
        }

        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var tsResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                tsResponse.Status = ResponseStatus.Success;
            }

            return tsResponse;
        }

        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            return await Task.FromResult(ProcessHttpResponse(response));
        }

        /// <summary>
        /// Adds the session id to the serialized finding under the name "session_id". The
        /// constructor assigns ten properties from the source. Any FindingDTM property not assigned
        /// there keeps its default value in the copy. Assigned values are shared with the source
        /// rather than deep-copied.
        /// </summary>
        private class FinalFindingDTM : FindingDTM
        {
            [DataMember(Name = "session_id")]
            public string EndorsedSessionId { get; set; }

            /// <summary>
            /// Tells the compiler this constructor sets the required members, so callers need no
            /// object initializer for them.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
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
