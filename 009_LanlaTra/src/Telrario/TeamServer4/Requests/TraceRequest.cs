/*
 * Builds the JSON request that sends one finding to the server's traces endpoint, along with a
 * preflight message that describes the same finding. GetRequestModel wraps the finding in a
 * private subclass that adds the application's endorsed session id. GetPreflightObject identifies
 * the finding by its rule id and hash. ProcessHttpResponse marks 204 as success and flags
 * authentication errors; the async variant wraps that synchronous result.
 */
using System.Runtime.Serialization;
using System.Threading.Tasks;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utilities;
using Telrario.TeamServer4.Utilities;

namespace Telrario.TeamServer4.Requests
{
    /// <summary>
    /// This class interacts with the trace rest endpoint on the teamserver
    /// </summary>
    public class TraceRequest : JsonTeamServerBaseRequest<FindingDTM>
    {
        /// <summary>
        /// Class used ONLY for serializing the data for this request
        /// </summary>
        private class FindingClassProxy : FindingDTM
        {
            /// <summary>
            /// Serialized under the name session_id next to the copied finding fields; only
            /// GetRequestModel sets it.
            /// </summary>
            [DataMember(Name = "session_id")]
            public string EndorsedSessionId { get; set; }

            /// <summary>
            /// Only the fields assigned here reach the payload, so a field added to FindingDTM is
            /// dropped unless it is assigned too.
            /// </summary>
            public FindingClassProxy(FindingDTM trace)
            {
                ApplicationName = trace.ApplicationName;
                Events = trace.Events;
                Evidence = trace.Evidence;
                Hash = trace.Hash;
                Properties = trace.Properties;
                Request = trace.Request;
                Routes = trace.Routes;
                RuleId = trace.RuleId;
                Tags = trace.Tags;
                Version = trace.Version;
            }
        }

        #region Fields

        /// <summary>
        /// The trace
        /// </summary>
        private readonly FindingDTM _trace;

        /// <summary>
        /// The agent language utility
        /// </summary>
        private readonly IAgentLangUtil _agentLangUtil;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the servlet path
        /// </summary>
        public override string ServicePath
        {
            get
            {
                return "/Telrario/api/ng/traces";
            }
        }

        /// <summary>
        /// Gets if a preflight request is required
        /// </summary>
        public override bool RequiresPreflight
        {
            get
            {
                // True, so a preflight message built by GetPreflightObject is expected to go out
                // before this request.
                return true;
            }
        }

        /// <summary>
        /// Gets the RuleId
        /// </summary>
        public string RuleId
        {
            get
            {
                return _trace.RuleId;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Instantiates a new instance of the <see cref="TraceRequest"/> class
        /// </summary>
        public TraceRequest(IRequestServerInfo server,
            IRequestApplicationInfo application,
            FindingDTM trace,
            IAgentLangUtil agentLangUtil)
            : base(server, application)
        {
            _trace = trace;
            _agentLangUtil = agentLangUtil;
        }
        #endregion

        #region Implementation

        /// <inheritdoc />
        public override long GetDataHash()
        {
            // The finding's own hash identifies it and also appears in the preflight Data string.
            return _trace.Hash;
        }

        /// <inheritdoc />
        public override FindingDTM GetRequestModel()
        {
            // Each call builds a new proxy and reads the session id from Application at that
            // moment; a null Application throws here.
            return new FindingClassProxy(_trace)
            {
                EndorsedSessionId = Application.EndorsedSessionId
            };
        }

        /// <inheritdoc />
        public override PreflightMessageDTM GetPreflightObject(int key)
        {
            // Data joins the rule id and the hash with a comma: rule id "abc" and hash 42 give
            // "abc,42". The key is passed through unchanged.
            return new PreflightMessageDTM
            {
                Code = "TRACE",
                Key = key,
                AppName = Application.AppName,
                AppPath = Application.VirtualPath,
                AppVersion = Application.VersionTag,
                AppLanguage = _agentLangUtil.GetAgentLanguage(),
                Data = string.Format("{0},{1}", _trace.RuleId, GetDataHash()),
                Routes = _trace.Routes,
                EndorsedSessionId = Application.EndorsedSessionId
            };
        }


        /// <inheritdoc />
        public override TeamServerResponse ProcessHttpResponse(TelrarioHttpResponseMessage response)
        {
            var retval = new TeamServerResponse(response.StatusCode,
                response.ReasonPhrase,
                response.RequestUri);

            // Only 204 No Content counts as success; any other code keeps the status the
            // constructor gave it unless it is an authentication error.
            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.NoContent:
                    retval.Status = ResponseStatus.Success;
                    break;

                default:
                    // The authentication check sits under default, so 204 is never reclassified,
                    // and codes the helper does not flag stay unmarked.
                    if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
                    {
                        retval.Status = ResponseStatus.AuthenticationError;
                    }
                    break;
            }

            return retval;
        }

        /// <inheritdoc />
        public override async Task<TeamServerResponse> ProcessHttpResponseAsync(TelrarioHttpResponseMessage response)
        {
            // Runs the synchronous mapping and wraps it, since this response needs no body read.
            return await Task.FromResult(ProcessHttpResponse(response));
        }
        #endregion
    }
}
