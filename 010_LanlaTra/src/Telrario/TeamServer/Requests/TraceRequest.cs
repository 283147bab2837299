/*
 * Reports one trace finding to the team server. GetPreflightObject builds a preflight summary
 * keyed by rule id and finding hash, and GetRequestModel copies the finding into a body that also
 * carries the application's session id. ProcessHttpResponse maps the reply to success, archived
 * application, retry needed or authentication error.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utilities;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Utilities;
using NLog;

namespace Telrario.TeamServer.Requests
{
	public class TraceRequest : JsonTeamServerBaseRequest<FindingDTM>
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("TraceRequest");

		private readonly FindingDTM _trace;
		private readonly IAgentLangUtil _agentLangUtil;

		public override string ServicePath => "/Telrario/api/ng/traces";
		public override bool RequiresPreflight => true;
		public string RuleId => _trace.RuleId;

		public TraceRequest(IRequestServerInfo server, SensorsApplicationInfo application, FindingDTM trace, IAgentLangUtil agentLangUtil)
			: base(server, application)
		{
			_trace = trace;
			_agentLangUtil = agentLangUtil;
		}

		/// <summary>
		/// The finding's own hash is the data hash and also appears in the preflight Data field.
		/// </summary>
		public override long GetDataHash() => _trace.Hash;

		/// <summary>
		/// A copy is returned instead of _trace so the session_id member can be added; a null
		/// Application leaves it null.
		/// </summary>
		public override FindingDTM GetRequestModel() => new FinalFindingDTM
		{
			ApplicationName = _trace.ApplicationName,
			Events = _trace.Events,
			Evidence = _trace.Evidence,
			Hash = _trace.Hash,
			Properties = _trace.Properties,
			Request = _trace.Request,
			Routes = _trace.Routes,
			RuleId = _trace.RuleId,
			Tags = _trace.Tags,
			Version = _trace.Version,
			EndorsedSessionId = Application?.EndorsedSessionId
		};

		public override PreflightMessageDTM GetPreflightObject(int key)
		{
			// Data joins rule id and hash with a comma, e.g. rule "sql-injection" with hash 42
			// gives "sql-injection,42".
			var preflightObject = new PreflightMessageDTM()
			{
				Code = "TRACE",
				Key = key,
				AppName = Application?.AppName,
				AppPath = Application?.VirtualPath,
				AppVersion = Application?.VersionTag,
				AppLanguage = _agentLangUtil.GetAgentLanguage(),
				Data = $"{_trace.RuleId},{GetDataHash()}",
				Routes = _trace.Routes,
				EndorsedSessionId = Application?.EndorsedSessionId
			};
			return preflightObject;
		}

		public override async Task<TeamServerResponse> ProcessHttpResponse(TelrarioHttpResponseMessage response)
		{
			var serverResponse = new TeamServerResponse(response.StatusCode, response.ReasonPhrase, response.RequestUri);

			if (response.StatusCode == HttpStatusCode.NoContent)
			{
				serverResponse.Status = ResponseStatus.Success;
			}
			else if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Conflict || response.StatusCode == HttpStatusCode.Gone)
			{
				// Only these three codes read the body, because the archive check needs both the
				// code and the text; any reply that is not an archive reply is marked for retry.
				var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				if (TeamServerArchiveResponseHelper.IsValidArchivedTelrarioHttpResponse(response.StatusCode, responseString))
				{
					serverResponse.Status = ResponseStatus.AppArchived;
				}
				else
				{
					serverResponse.Status = ResponseStatus.RetryNeeded;
				}
			}
			else if (HttpResponseHelper.IsAuthenticationError(response.StatusCode))
			{
				serverResponse.Status = ResponseStatus.AuthenticationError;
			}

			// Codes not matched above keep the status the TeamServerResponse constructor set.
			return serverResponse;
		}

		private class FinalFindingDTM : FindingDTM
		{
			/// <summary>
			/// Serialized as session_id next to the inherited finding members.
			/// </summary>
			[DataMember(Name = "session_id")]
			public string EndorsedSessionId { get; set; }
		}
	}
}
