/*
 * Blocks requests whose User-Agent header matches a configured bad-bot signature, checking only at
 * the start of a request. ConfigureSearchers reads the enable flag, optionally creates the
 * AgentLib wrapper, and builds an Aho-Corasick searcher plus a set of start-anchored signatures.
 * Configure, which relies on the state ConfigureSearchers left behind, then decides whether the
 * handler stays enabled. OnRequestStart matches the header either through AgentLib or through the
 * local searcher. On the first qualifying match it logs and records a sample, then throws
 * AttackBlockedException to stop the request.
 */
using Telrario.AgentLib;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Product.Protect.Loggers;
using DalteNo.Utilities.AhoCorasick;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// This class is responsible for blocking bad bots and will only attempt to block on start of request
    /// </summary>
    public class BotBlockingHandler : IBotBlockingHandler
    {
        /// <summary>
        /// Rule id passed to the sample recorder with every bot-block sample.
        /// </summary>
        private const string RuleId = "bot-blocker";

        /// <summary>
        /// Set by both configure methods and checked first in OnRequestStart; when false, requests
        /// are not inspected at all.
        /// </summary>
        private bool _enabled;

        private List<BotBlockDefinition> _botBlockingDefinitions;

        /// <summary>
        /// Signatures that count only at the very start of the User-Agent, compared
        /// case-insensitively.
        /// </summary>
        private HashSet<string> _startsWithBots;

        /// <summary>
        /// Case-insensitive multi-pattern searcher over every non-null signature; used only when
        /// AgentLib is not in use.
        /// </summary>
        private AhoCorasickStringSearcher _botSearcher;

        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;

        private IProtectAgentLib _protectAgentLib;
        /// <summary>
        /// True only when the AgentLib flag is on and the wrapper was created; it decides which
        /// matching path OnRequestStart takes.
        /// </summary>
        private bool _useAgentLib;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(BotBlockingHandler));

        public BotBlockingHandler(IConfiguration config, IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs,
            IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
        }

        /// <inheritdoc />
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            // When the rule is disabled, the earlier definitions, searcher and AgentLib state are
            // left unchanged.
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable");

            if (!_enabled)
            {
                return;
            }

            _useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");
            if (_useAgentLib)
            {
                Logger.Trace("Bot Blocking analysis configured to use AgentLib.");

                // If the wrapper cannot be created, the handler switches back to the local
                // searcher instead of disabling the rule.
                if (!_protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib))
                {
                    Logger.Warn("Failed to create AgentLib. Bot Blocking analysis will use agent analysis.");
                    _useAgentLib = false;
                }
            }

            _botBlockingDefinitions = searcherSettings.BadBotBlocks ?? new List<BotBlockDefinition>();
            // An empty or missing list disables the handler even when AgentLib is usable;
            // Configure can enable it again afterwards.
            _enabled = _botBlockingDefinitions.Count > 0;

            if (!_enabled)
            {
                return;
            }

            // Only definitions flagged as start-anchored go in this set. A signature that also
            // appears unanchored is still skipped in mid-string matches, because the set is keyed
            // by the word alone.
            _startsWithBots = new HashSet<string>(_botBlockingDefinitions.Where(b => b.IsStartAnchor && b.Bot != null).Select(b => b.Bot),
                StringComparer.OrdinalIgnoreCase);
            _botSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase,
                _botBlockingDefinitions.Where(b => b.Bot != null).Select(b => b.Bot));
        }

        /// <inheritdoc />
        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            // Re-reads the enable flag and keeps the handler enabled only if AgentLib is ready or
            // signatures were loaded by ConfigureSearchers; otherwise it turns the handler off.
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable");

            if (!_enabled)
            {
                return;
            }

            if (_useAgentLib && _protectAgentLib != null)
            {
                return;
            }

            if (_botBlockingDefinitions != null && _botBlockingDefinitions.Count > 0)
            {
                return;
            }

            _enabled = false;

        }

        /// <summary>
        /// Evaluates the User-Agent of the request and blocks it when it matches a bad bot
        /// </summary>
        /// <param name="protectInfo"><see cref="ProtectInfo"/></param>
        public void OnRequestStart(ProtectInfo protectInfo)
        {
            if (!_enabled)
            {
                return;
            }

            // A null RequestData gives a null userAgent, which the check below treats like a
            // missing header.
            var userAgent = protectInfo.RequestData?.GetHeaderValue("User-Agent");

            if (string.IsNullOrEmpty(userAgent))
            {
                return;
            }

            if (_useAgentLib)
            {
                // Asks AgentLib to evaluate only the bot-blocker rule against the lower-case
                // header name.
                var results = _protectAgentLib.EvaluateHeaderInput("user-agent", userAgent, RuleTypes.BotBlocker,
                    EvalOptions.PreferWorthWatching);

                // Only a bot-blocker result counts; a null or empty result list lets the request
                // continue.
                var result = results?.FirstOrDefault(x => x.RuleType == RuleType.BotBlocker);
                if (result == null)
                {
                    Logger.Trace(() => $"User Agent - \"{userAgent}\" - evaluated using AgentLib. No Result");
                    return;
                }

                // The matched signature is decoded from UTF-8 bytes with trailing NUL padding
                // removed; null ids give an empty string.
                var matchingBot = Encoding.UTF8.GetString(result.MatchedIds ?? Array.Empty<byte>()).TrimEnd('\0');

                Logger.Debug(() => $"User Agent - \"{userAgent}\" - AgentLib matched the disallowed value: {matchingBot}, Score: {result.Score}");
                ProcessBotBlockMatch(userAgent, matchingBot, protectInfo);
            }
            else
            {
                // Guards against using the local path before ConfigureSearchers has built both
                // structures.
                if (_botSearcher == null || _startsWithBots == null)
                {
                    return;
                }

                // Example: with "abc" anchored, "xabc" gives a match at Index 1 that is skipped,
                // while "abcx" matches at Index 0 and blocks. Because ProcessBotBlockMatch always
                // throws, the loop stops at the first match that is not skipped.
                foreach (var match in _botSearcher.Search(userAgent))
                {
                    // If a match doesn't appear at the start of the user-agent, but
                    // is matched to a disallowed prefix, we want to continue searching
                    if (match.Index > 0 && _startsWithBots.Contains(match.Word))
                    {
                        continue;
                    }

                    var matchingBot = match.Word;
                    Logger.Debug(() => $"User Agent - \"{userAgent}\" - matched the disallowed value: {matchingBot}.");
                    ProcessBotBlockMatch(userAgent, matchingBot, protectInfo);
                }
            }
        }

        /// <summary>
        /// Reporting is best-effort: a failure is logged as a warning and the block still happens.
        /// </summary>
        private void ProcessBotBlockMatch(string userAgent, string matchingBot, ProtectInfo protectInfo)
        {
            try
            {
                ReportBotBlockEvent(userAgent, matchingBot, protectInfo);
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Could not record bad bot event for user agent: {userAgent}. Matching bot: {matchingBot}.");
            }

            // Thrown on every path, so each caller of this method leaves OnRequestStart through
            // this exception.
            throw new AttackBlockedException("Bad bot signature matched. Response blocked.");
        }

        private void ReportBotBlockEvent(string userAgent, string matchingBot, ProtectInfo protectInfo)
        {
            // The title includes the full User-Agent and the matched signature and is passed to
            // the protect log.
            var title = $"User agent {userAgent} matched the disallowed value {matchingBot}";

            _protectLogs.LogBotBlock(title, protectInfo);

            var protectRuleSampleDTM = new ProtectRuleSampleDTM
            {
                Input = new UserInputDTM
                {
                    Type = UserInputType.HEADER,
                    Name = "User-Agent",
                    Value = userAgent,
                    DocumentType = UserInputDocumentType.NORMAL,
                    Time = DateTime.UtcNow,
                    ConfirmedAttack = true
                },
                Details = new JRaw(JsonUtil.SerializeObject(new BotBlockerDetailsDTM
                {
                    Bot = matchingBot,
                    UserAgent = userAgent
                })),
                Blocked = true
            };
            // The sample timestamp reuses the input's Time value, so both carry the same moment.
            protectRuleSampleDTM.Timestamp = new ProtectRuleSampleTimestamp(protectRuleSampleDTM.Input.Time);

            // Recorded as blocked on entry, since this handler acts only when a request starts.
            _sampleRecorder.RecordSample(protectInfo, RuleId, protectRuleSampleDTM, RuleAttackResult.BlockedOnEntry, false);
        }
    }
}
