/*
 * Blocks any request whose User-Agent header contains a configured bot string. ConfigureSearchers
 * loads the bot definitions and builds two lookups: an ignore-case set of the start-anchored bots
 * and an ignore-case Aho-Corasick searcher over every bot. Configure only recomputes the enabled
 * flag from the existing definitions, so blocking stays off until ConfigureSearchers has loaded at
 * least one. For each request, OnRequestStart takes the first match that its anchoring allows,
 * reports it, then throws AttackBlockedException.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Protect.Rules;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Utilities.AhoCorasick;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Monitors each inbound request to determine if it matches a user-agent on TeamServer's bot list, and blocks the
    /// request if so.
    /// <para/>
    /// This handler is global (not application-specific), and uses a set of bot definitions from TeamServer's global
    /// configuration.
    /// </summary>
    public class BotBlockingHandler : IBotBlockingHandler
    {
        /// <summary>
        /// Rule ID as used in TeamServer.
        /// </summary>
        private const string RuleId = "bot-blocker";

        private static readonly ILogger Logger = NLogManager.CreateLogger("BotBlockingHandler");

        /// <summary>
        /// True only when the config flag is on and at least one definition is loaded;
        /// OnRequestStart returns at once otherwise.
        /// </summary>
        private bool _enabled;

        /// <summary>
        /// Stays null until ConfigureSearchers runs with the flag on.
        /// </summary>
        private List<BotBlockDefinition> _botBlockingDefinitions;

        /// <summary>
        /// Bots that count only at the very start of the user agent; this set ignores case, like
        /// the searcher.
        /// </summary>
        private HashSet<string> _startsWithBots;

        private AhoCorasickStringSearcher _botSearcher;

        private readonly IConfiguration _config;
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;

        public BotBlockingHandler(IConfiguration config,
                                  IRequestContext requestContext,
                                  IProtectSampleRecorder sampleRecorder,
                                  IProtectLogsManager protectLogs)
        {
            _config = config;
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
        }

        /// <inheritdoc/>
        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            // On a null list, Count? yields null, and null > 0 is false, so the handler stays
            // disabled. Turning the flag off here disables blocking without discarding the built
            // searchers, and turning it back on reuses them.
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable")
                       && _botBlockingDefinitions?.Count > 0;
        }

        /// <inheritdoc/>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable");

            // Returning early keeps any definitions and searchers from an earlier call, and leaves
            // _enabled false.
            if (!_enabled)
            {
                return;
            }

            // A null list becomes empty, which disables the handler below.
            _botBlockingDefinitions = searcherSettings.BadBotBlocks ?? new List<BotBlockDefinition>();
            _enabled = _botBlockingDefinitions.Count > 0;

            if (_enabled)
            {
                // Example: "curl" is anchored and "spider" is not. "my-curl/7" finds curl at index
                // 3 and is skipped, while "curl/7" matches at index 0 and is blocked.
                _startsWithBots = new HashSet<string>(_botBlockingDefinitions
                                                      .Where(b => b.IsStartAnchor)
                                                      .Select(b => b.Bot),
                                                      StringComparer.OrdinalIgnoreCase);
                _botSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase,
                                                             _botBlockingDefinitions.Select(b => b.Bot));
            }
        }

        public void OnRequestStart(RequestData request)
        {
            if (!_enabled)
            {
                return;
            }

            // A missing or empty header never blocks.
            string userAgent = request.GetHeaderValue("User-Agent");
            if (string.IsNullOrEmpty(userAgent))
            {
                return;
            }

            var matches = _botSearcher.Search(userAgent);
            foreach (var match in matches)
            {
                // if the bot has been set to only match at the beginning, and the index is > 0 then it is not a match.
                if (match.Index > 0 && _startsWithBots.Contains(match.Word))
                {
                    continue;
                }

                // Copied into a local so the lazily built debug message captures this match.
                var matchingBot = match.Word;
                Logger.Debug(() => $"User Agent - {userAgent} - matched the disallowed value: {matchingBot}.");
                // Reporting is best-effort: a failure is logged as a warning, and the finally
                // block still throws, so the first accepted match always blocks and the loop never
                // reaches later matches.
                try
                {
                    ReportBotBlockEvent(userAgent, matchingBot);
                }
                catch (Exception exception)
                {
                    string message =
                        $"Could not record bad bot event for user agent: {userAgent}. Matching bot: {matchingBot}.";
                    Logger.Warn(exception, message);
                }
                finally
                {
                    throw new AttackBlockedException("Bad bot signature matched.  Response blocked.");
                }
            }
        }

        /// <summary>
        /// Reports a bot block event to TeamServer and to API logs.
        /// </summary>
        private void ReportBotBlockEvent(string userAgent, string matchingBot)
        {
            // The same reason text goes to the API logs, and its values are duplicated in the
            // sample details.
            string reason = $"User agent {userAgent} matched the disallowed value {matchingBot}";
            _protectLogs.LogBotBlock(reason);
            var sample = new ProtectRuleSampleDTM();
            // The details are serialized once and wrapped in JRaw, so they are embedded as raw
            // JSON rather than as a quoted string.
            sample.Details = new JRaw(JsonUtil.SerializeObject(new BotBlockerDetailsDTM()
                                                               {
                                                                   Bot = matchingBot,
                                                                   UserAgent = userAgent,
                                                               }));
            sample.Blocked = true;
            sample.Input = new UserInputDTM
            {
                Type = UserInputType.HEADER,
                Name = "User-Agent",
                Value = userAgent,
                DocumentType = UserInputDocumentType.NORMAL,
                Time = DateTime.UtcNow,
                ConfirmedAttack = true
            };
            // Reuses the input time, so the timestamp and the input record the same instant.
            sample.Timestamp = new ProtectRuleSampleTimestamp(sample.Input.Time);
            // Records against the ambient request context rather than the RequestData that
            // OnRequestStart received, and marks the result as blocked on entry.
            _sampleRecorder.RecordSample(_requestContext.Current,
                                         RuleId,
                                         sample,
                                         RuleAttackResult.BlockedOnEntry);
        }
    }
}
