/*
 * Blocks a request when its User-Agent header contains a configured bad-bot string.
 * ConfigureSearchers must run first: it reads the enable flag, stores the bot definitions and
 * builds a case-insensitive Aho-Corasick searcher plus a set of start-anchored bots. Configure
 * later only recomputes the enabled flag from the config and the stored definitions.
 * OnRequestStart searches the header and drops anchored bots matched past position 0. On the first
 * remaining match it reports a sample and throws AttackBlockedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs.Logging;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Utilities.AhoCorasick;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Looks for bad bot signatures in the request.User-Agent header, and detects if that header
    /// contains a bad bot signature.
    /// </summary>
    public class BotBlockingHandler : IBotBlockingHandler
    {
        private const string RuleId = "bot-blocker";

        /// <summary>
        /// Gates OnRequestStart. It is true only while the config flag is on and at least one
        /// definition is stored, so the searcher and anchor set below exist whenever it is true.
        /// </summary>
        private bool _enabled;
        private List<BotBlockDefinition> _botBlockingDefinitions;
        /// <summary>
        /// Bots that only count when found at index 0 of the header, compared ignoring case; a word
        /// listed both anchored and unanchored is treated as anchored.
        /// </summary>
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
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable");
            if (!_enabled)
            {
                return;
            }
            // A null list from the settings becomes empty, which turns the handler off on the next
            // line.
            _botBlockingDefinitions = searcherSettings.BadBotBlocks ?? new List<BotBlockDefinition>();

            _enabled = _botBlockingDefinitions.Count > 0;
            if (_enabled)
            {
                _startsWithBots = new HashSet<string>(_botBlockingDefinitions.Where(b => b.IsStartAnchor).Select(b => b.Bot), StringComparer.OrdinalIgnoreCase);
                _botSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, _botBlockingDefinitions.Select(b => b.Bot));
            }
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            // If ConfigureSearchers never stored definitions, the null-conditional count is null
            // and the comparison is false, so the handler stays off.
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
                // Let this request through since there is no user agent.
                return;
            }

            // Request with disallowed bot: stop this request.
            foreach (WordMatch match in _botSearcher.Search(userAgent))
            {
                string matchingBot = match.Word;

                // Ignore a 'starts with' bot that is not found at the start of the user agent.
                if (match.Index > 0 && _startsWithBots.Contains(match.Word))
                {
                    continue;
                }

                GlobalLogger.Debug(() => "User Agent - " + userAgent + " - matched the disallowed value: " + matchingBot + ".");
                // Reporting failures are only logged. The finally still throws, so the request is
                // blocked on the first counted match whether or not the sample was recorded.
                try
                {
                    ReportBotBlockEvent(userAgent, matchingBot);
                }
                catch (Exception e)
                {
                    string message = "Could not record bad bot event for user agent: " + userAgent + ". Matching bot: " + matchingBot + ".";
                    GlobalLogger.Warn(e, message);
                }
                finally
                {
                    throw new AttackBlockedException("Bad bot signature matched.  Response blocked.");
                }
            }
        }

        /// <summary>
        /// Writes a bot-block log line, then records a blocked, confirmed-attack sample under the
        /// bot-blocker rule for the current request; its details hold the bot and user agent as raw
        /// JSON.
        /// </summary>
        private void ReportBotBlockEvent(string userAgent, string matchingBot)
        {
            string logMessage = "User agent " + userAgent + " matched the disallowed value " + matchingBot;

            _protectLogs.LogBotBlock(logMessage);
            var sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(
                    new BotBlockerDetailsDTM
                    {
                        Bot = matchingBot,
                        UserAgent = userAgent
                    })),
                Blocked = true,
                Input = new UserInputDTM
                {
                    Type = UserInputType.HTTP_REQUEST_USERAGENT,
                    Name = "User-Agent",
                    Value = userAgent,
                    DocumentType = UserInputDocumentType.HTTP_REQUEST_BODY,
                    Time = DateTime.UtcNow,
                    ConfirmedAttack = true
                }
            };
            // Reuses the input's time so the sample timestamp and the input time are the same
            // instant.
            sample.Timestamp = new ProtectRuleSampleTimestamp(sample.Input.Time);
            _sampleRecorder.RecordSample(_requestContext.Current, RuleId, sample, RuleAttackResult.BLOCKED, false);
        }
    }
}
