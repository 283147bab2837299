/*
 * Blocks requests whose User-Agent header contains a configured bad-bot signature.
 * ConfigureSearchers reads the enable flag and builds a case-insensitive Aho-Corasick searcher
 * over all signatures, along with a set of the start-anchored ones. Configure later recomputes the
 * enabled flag from the config and the stored definitions, so it depends on ConfigureSearchers
 * having run. OnRequestStart scans the header, reports the first qualifying match as a blocked
 * sample and throws AttackBlockedException to stop the request.
 */
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using DalteNo.Utilities.AhoCorasick;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using static DalteNo.Logs.Logging;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
	public class BotBlockingListener : IListenRequestLifecycle
	{
		private const string RuleId = "bot-blocker";

		private bool _enabled;
		private List<BotBlockDefinition> _botBlockingDefinitions;

		private readonly IConfiguration _config;
		private readonly IRequestContext _requestContext;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IProtectLogsManager _protectLogs;

		/// <summary>
		/// Signatures that only count when found at index 0 of the User-Agent, compared ignoring
		/// case.
		/// </summary>
		private HashSet<string> _startsWithBots;
		private AhoCorasickStringSearcher _botSearcher;

		public BotBlockingListener(IConfiguration config, IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
		{
			_config = config;
			_requestContext = requestContext;
			_sampleRecorder = sampleRecorder;
			_protectLogs = protectLogs;
		}

		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
		{
			_enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable");

			if (_enabled == false)
			{
				return;
			}

			// Could come in null in some unit tests, so make sure it's not null
			_botBlockingDefinitions = searcherSettings.BadBotBlocks ?? new List<BotBlockDefinition>();
			// An enabled rule with no signatures is switched off, so OnRequestStart returns before
			// it uses the searcher.
			_enabled = _botBlockingDefinitions.Count > 0;

			if (_enabled)
			{
				_startsWithBots = new HashSet<string>(_botBlockingDefinitions.Where(b => b.IsStartAnchor).Select(b => b.Bot), StringComparer.OrdinalIgnoreCase);
				_botSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, _botBlockingDefinitions.Select(b => b.Bot));
			}
		}

		public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
		{
			// A null definition list makes the lifted comparison false, which leaves the rule
			// disabled until ConfigureSearchers supplies signatures.
			_enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable") && _botBlockingDefinitions?.Count > 0;
		}

		public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues) { }

		public void OnRequestEnd(RequestContext request, ResponseDefinition response) { }

		public void OnRequestStart(RequestContext request)
		{
			if (_enabled == false)
			{
				return;
			}

			var userAgent = request.GetHeaderValue("User-Agent");
			if (string.IsNullOrEmpty(userAgent))
			{
				return;
			}

			foreach (var match in _botSearcher.Search(userAgent))
			{
				var matchingBot = match.Word;

				// Start-anchored bots only match at the beginning of the user agent
				if (match.Index > 0 && _startsWithBots.Contains(match.Word))
				{
					// Example: with start-anchored "curl", "curl/8.0" matches at index 0 and
					// blocks, while "Mozilla curl" matches at index 8 and this match is skipped.
					continue;
				}

				LogDebug(() => $"User Agent - {userAgent} - matched the disallowed value: {matchingBot}.");

				try
				{
					ReportBotBlockEvent(userAgent, matchingBot);
				}
				catch (Exception e)
				{
					LogWarning("Could not record bad bot event: " + e);
				}
				finally
				{
					// The throw in finally runs whether reporting succeeded or failed. So the
					// first match that isn't skipped always ends the loop and blocks the request,
					// and any reporting error is only logged.
					throw new AttackBlockedException("Bad bot signature matched.  Response blocked.");	
				}
			}
		}

		private void ReportBotBlockEvent(string userAgent, string matchingBot)
		{
			var message = $"User agent {userAgent} matched the disallowed value {matchingBot}";

			_protectLogs.LogBotBlock(message);

			var detail = new ProtectRuleSampleDTM();

			// Details are serialized to JSON up front and wrapped as raw JSON, carrying the
			// matched signature and the full user agent.
			detail.Details = new JRaw(JsonUtil.SerializeObject(new BotBlockerDetailsDTM
			{
				Bot = matchingBot,
				UserAgent = userAgent
			}));

			detail.Blocked = true;
			detail.Input = new UserInputDTM
			{
				Type = UserInputType.Header,
				Name = "User-Agent",
				Value = userAgent,
				DocumentType = UserInputDocumentType.Header,
				Time = DateTime.UtcNow,
				ConfirmedAttack = true,
			};
			detail.Timestamp = new ProtectRuleSampleTimestamp(detail.Input.Time);

			// The sample is recorded against the request returned by IRequestContext.Current, not
			// the RequestContext passed to OnRequestStart.
			_sampleRecorder.RecordSample(_requestContext.Current, RuleId, detail, RuleAttackResult.Blocked);
		}

		#region Unused events

		public void OnBodyInputReceived(RequestContext request, BodyParsingInput input) { }

		public void OnFileUploadResolved(RequestContext context, string fileName) { }

		#endregion
	}
}
