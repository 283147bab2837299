/*
 * Blocks requests whose User-Agent header contains a configured bad-bot string. ConfigureSearchers
 * builds a case-insensitive searcher over every bot string from the settings, plus a set of the
 * strings that only count at the start of the header. Configure later recomputes the enabled flag
 * from the config switch and the size of that list, so it can only enable the handler after
 * ConfigureSearchers has loaded definitions. OnRequestStart scans each request's User-Agent and,
 * on the first accepted match, reports the event to the Protect log and sample recorder, then
 * throws AttackBlockedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using LanlaTra.Utilities.AhoCorasick;
using LanlaTra.Model.Http;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using NLog;
using LanlaTra.Sensors.Loggers.Protect;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    public class BotBlockingHandler : IBotBlockingHandler
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("BotBlockingHandler");
        private const string RuleId = "bot-blocker";
        /// <summary>
        /// True only when the config switch is on and a non-empty definition list was loaded, which
        /// also means both searchers were built.
        /// </summary>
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
            // When the switch is off, this returns before touching the definitions or searchers,
            // so anything built by an earlier call stays in place but unused.
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable");
            if (!_enabled)
            {
                return;
            }
            _botBlockingDefinitions = searcherSettings.BadBotBlocks ?? new List<BotBlockDefinition>();
            _enabled = _botBlockingDefinitions.Count > 0;
            if (_enabled)
            {
                // The searcher below gets every bot string, anchored or not, and the anchor rule
                // is applied per match afterwards; ignoring case here keeps that check consistent
                // with the searcher.
                _startsWithBots = new HashSet<string>(_botBlockingDefinitions.Where(b => b.IsStartAnchor).Select(b => b.Bot), StringComparer.OrdinalIgnoreCase);
                _botSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, _botBlockingDefinitions.Select(b => b.Bot));
            }
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            // A list that was never assigned makes the null-conditional comparison false, so the
            // handler stays disabled.
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable") && _botBlockingDefinitions?.Count > 0;
        }

        public void OnRequestStart(RequestData request)
        {
            if (!_enabled)
            {
                return;
            }
            string userAgent = request.GetHeaderValue("User-Agent");
            if (string.IsNullOrEmpty(userAgent))
            {
                return;
            }
            using (IEnumerator<WordMatch> matchEnumerator = _botSearcher.Search(userAgent).GetEnumerator())
            {
                while (matchEnumerator.MoveNext())
                {
                    WordMatch match = matchEnumerator.Current;
                    // Example: with anchored bot "curl", the User-Agent "curl/7.0" matches at
                    // index 0 and is blocked, while "Mozilla curl" matches at index 8 and is
                    // skipped, so later matches can still block.
                    if (match.Index > 0 && _startsWithBots.Contains(match.Word))
                    {
                        // A start-anchored bot found in the middle of the user agent does not match.
                        continue;
                    }
                    Logger.Debug(() => $"User Agent - {userAgent} - matched the disallowed value: {match.Word}.");
                    string matchingBot = match.Word;
                    try
                    {
                        ReportBotBlockEvent(userAgent, matchingBot);
                    }
                    catch (Exception ex)
                    {
                        string msg = "Could not record bad bot event for user agent: " + userAgent + ". Matching bot: " + matchingBot + ".";
                        Logger.Warn(ex, msg);
                    }
                    finally
                    {
                        // Throwing from finally blocks the request even when reporting failed;
                        // such a failure only loses the log entry and sample.
                        throw new AttackBlockedException("Bad bot signature matched.  Response blocked.");
                    }
                }
            }
        }

        private void ReportBotBlockEvent(string userAgent, string matchingBot)
        {
            string eventMessage = $"User agent {userAgent} matched the disallowed value {matchingBot}";
            _protectLogs.LogBotBlock(eventMessage);
            ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM();
            sample.Input = new UserInputDTM
            {
                Type = UserInputType.HEADER,
                Name = "User-Agent",
                Value = userAgent,
                DocumentType = UserInputDocumentType.NORMAL,
                Time = DateTime.UtcNow,
                ConfirmedAttack = true
            };
            // JRaw embeds the serialized details as raw JSON instead of serializing them again as
            // a string.
            sample.Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(new BotBlockerDetailsDTM { Bot = matchingBot, UserAgent = userAgent }));
            sample.Timestamp = new ProtectRuleSampleTimestamp(sample.Input.Time);
            sample.Blocked = true;

            // Recorded against the request context's current request, not a RequestData argument.
            _sampleRecorder.RecordSample(_requestContext.Current, RuleId, sample, RuleAttackResult.BlockedOnEntry, false);
        }
    }
}
