/*
 * Blocks requests whose User-Agent header contains a configured bad-bot signature.
 * ConfigureSearchers reads the definitions from the searcher settings and builds a
 * case-insensitive multi-pattern searcher plus a set of signatures that may only match at the
 * start. Configure later recomputes the enabled flag from configuration and the definitions
 * already loaded, so ConfigureSearchers must run first for blocking to turn on. On each request
 * start, the first qualifying match records a sample and a log entry, then throws
 * AttackBlockedException to stop the request.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using Telrario.Public.API;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Utilities.AhoCorasick;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
	public class BotBlockingHandler : IBotBlockingHandler
	{
		private const string RuleId = "bot-blocker";

		private const string BotBlockerEnabledKey = "protect.rules.bot-blocker.enable";

		private static readonly ILogger Logger = NLogManager.CreateLogger("BotBlockingHandler");

		private bool _enabled;

		private List<BotBlockDefinition> _botBlockingDefinitions;

		private HashSet<string> _startsWithBots;

		private AhoCorasickStringSearcher _botSearcher;

		private readonly IConfiguration _config;

		private readonly IRequestContext _requestContext;

		private readonly IProtectSampleRecorder _sampleRecorder;

		private readonly IProtectLogsManager _protectLogs;

		public BotBlockingHandler(IConfiguration config, IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
		{
			_config = config;
			_requestContext = requestContext;
			_sampleRecorder = sampleRecorder;
			_protectLogs = protectLogs;
		}

		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
		{
			_enabled = _config.GetBoolValue(BotBlockerEnabledKey);
			if (!_enabled)
			{
				return;
			}
			_botBlockingDefinitions = searcherSettings.BadBotBlocks ?? new List<BotBlockDefinition>();
			// An absent or empty definition list disables the handler even when the config key is
			// on, and _startsWithBots and _botSearcher then stay unset.
			_enabled = _botBlockingDefinitions.Count > 0;
			if (_enabled)
			{
				_startsWithBots = new HashSet<string>(from b in _botBlockingDefinitions
				where b.IsStartAnchor
				select b.Bot, StringComparer.OrdinalIgnoreCase);
				// One searcher holds every signature, anchored or not; anchoring is enforced per
				// match during the request.
				_botSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, _botBlockingDefinitions.Select((BotBlockDefinition b) => b.Bot));
			}
		}

		public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
		{
			// If ConfigureSearchers never loaded definitions, the null-conditional count is null,
			// the comparison is false and the handler stays disabled.
			_enabled = (_config.GetBoolValue(BotBlockerEnabledKey) && _botBlockingDefinitions?.Count > 0);
		}

		public void OnRequestStart(RequestData request)
		{
			if (!_enabled)
			{
				return;
			}
			string userAgent = request.GetHeaderValue("User-Agent");
			// A missing or empty header passes without any search.
			if (string.IsNullOrEmpty(userAgent))
			{
				return;
			}
			foreach (WordMatch item in _botSearcher.Search(userAgent))
			{
				// Start-anchored signatures count only at index 0: an anchored "abc" blocks
				// "abc/1.0" but is skipped in "x abc". A word listed both anchored and unanchored
				// is also skipped past index 0, since the set holds it.
				if (item.Index > 0 && _startsWithBots.Contains(item.Word))
				{
					continue;
				}
				string matchingBot = item.Word;
				Logger.Debug(() => "User Agent - " + userAgent + " - matched the disallowed value: " + matchingBot + ".");
				// Reporting failures are logged and swallowed so the request is still blocked.
				try
				{
					ReportBotBlockEvent(userAgent, matchingBot);
				}
				catch (Exception arg)
				{
					string message = "Could not record bad bot event for user agent: " + userAgent + ". Matching bot: " + matchingBot + ".";
					Logger.Warn(arg, message);
				}
				// Throwing on the first qualifying match ends the loop, so later matches are
				// neither logged nor reported.
				throw new AttackBlockedException("Bad bot signature matched.  Response blocked.");
			}
		}

		private void ReportBotBlockEvent(string userAgent, string matchingBot)
		{
			ProtectRuleSampleDTM protectRuleSampleDTM = new ProtectRuleSampleDTM();
			protectRuleSampleDTM.Details = new JRaw(JsonUtil.SerializeObject(new BotBlockerDetailsDTM
			{
				Bot = matchingBot,
				UserAgent = userAgent
			}));
			protectRuleSampleDTM.Input = new UserInputDTM
			{
				Type = UserInputType.HEADER,
				Name = "User-Agent",
				Value = userAgent,
				DocumentType = UserInputDocumentType.NORMAL,
				Time = DateTime.UtcNow,
				ConfirmedAttack = true
			};
			// The timestamp reuses the input's time so both fields agree.
			protectRuleSampleDTM.Timestamp = new ProtectRuleSampleTimestamp(protectRuleSampleDTM.Input.Time);
			ProtectRuleSampleDTM attack = protectRuleSampleDTM;
			string details = "User agent " + userAgent + " matched the disallowed value " + matchingBot;
			attack.Blocked = true;
			// The sample is filed under the "bot-blocker" rule id for the current request context.
			_sampleRecorder.RecordSample(_requestContext.Current, RuleId, attack, RuleAttackResult.BlockedOnEntry, confirmAttack: false);
			_protectLogs.LogBotBlock(details);
		}
	}
}
