/*
 * Blocks a request when its User-Agent header matches a configured bad-bot definition.
 * ConfigureSearchers reads the enable flag, optionally creates an AgentLib wrapper, and builds a
 * case-insensitive Aho-Corasick searcher plus a set of start-anchored bot strings. Configure
 * re-reads the flag and switches the handler off when ConfigureSearchers loaded no definitions.
 * OnRequestStart checks the header through AgentLib or through the local searcher. On the first
 * qualifying match it reports the event through ReportBotBlockEvent and then throws
 * AttackBlockedException, whether or not the report succeeded. All of this state sits in mutable
 * instance fields that are shared by every request.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using LanlaTra.Utilities.AhoCorasick;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Http;
using LanlaTra.Model;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Serialization;
using Newtonsoft.Json.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Product.Protect.Loggers;
using NLog;
using Telrario.AgentLib;
using System.Text;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    public class BotBlockingHandler : IBotBlockingHandler
    {
        /// <summary>
        /// Rule identifier under which every blocked-bot sample is recorded.
        /// </summary>
        private const string RuleId = "bot-blocker";

        /// <summary>
        /// Written by both configuration methods and checked first in OnRequestStart, so while it
        /// is false no header is inspected.
        /// </summary>
        private bool _enabled;
        private List<BotBlockDefinition> _botBlockingDefinitions;
        /// <summary>
        /// Start-anchored bot strings; a match of one of these counts only when it begins at index
        /// 0 of the header value.
        /// </summary>
        private HashSet<string> _startsWithBots;
        private AhoCorasickStringSearcher _botSearcher;

        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
        private IProtectAgentLib _protectAgentLib;
        /// <summary>
        /// Cleared when wrapper creation fails, so OnRequestStart takes the AgentLib path only
        /// after TryCreate has succeeded.
        /// </summary>
        private bool _useAgentLib;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(BotBlockingHandler));

        public BotBlockingHandler(IConfiguration config, IThreadDataContainer threadDataContainer, IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs, IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable");
            // Returning here leaves the definitions, searcher and AgentLib fields as they were,
            // but none of them are used while the handler is disabled.
            if (!_enabled) return;

            _useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");
            if (_useAgentLib)
            {
                Logger.Trace($"Bot Blocking analysis configured to use {nameof(AgentLib)}.");
                // On failure, the handler keeps going and builds the local searchers below, so
                // scanning falls back to agent analysis.
                if (!_protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib))
                {
                    Logger.Warn($"Failed to create {nameof(AgentLib)}. Bot Blocking analysis will use agent analysis.");
                    _useAgentLib = false;
                }
            }

            // A null definition list is treated as empty, which disables the handler on the next
            // line.
            _botBlockingDefinitions = searcherSettings.BadBotBlocks ?? new List<BotBlockDefinition>();

            _enabled = _botBlockingDefinitions.Count > 0;
            if (!_enabled)
            {
                return;
            }

            // We do some work here to optimize the Bad Bot agent analysis. We make a list of matches for
            //  all bots that start with a given string (xxx*) and a searcher for all bots that have some other
            //  structure (*xxx*) or (*xxx). Then in the searching code, we first check if the search found the target
            //  at the start of the String (index == 0).
            _startsWithBots = new HashSet<string>(_botBlockingDefinitions.Where(b => b.IsStartAnchor && b.Bot != null).Select(b => b.Bot), StringComparer.OrdinalIgnoreCase);
            // The searcher is built from every definition that has a Bot value, start-anchored
            // ones included, and entries with a null Bot are skipped. That is why the matching
            // loop has to filter anchored hits by position.
            _botSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase, _botBlockingDefinitions.Where(b => b.Bot != null).Select(b => b.Bot));
        }

        public void Configure(ProtectSettings protectSettings, Common.TeamServerMessages.AppCreate.AppProtectSettings appSettings)
        {
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable");
            if (!_enabled) return;

            // Returns with _enabled still true, leaving the handler on.
            if (_useAgentLib && _protectAgentLib == null)
            {
                return;
            }

            if (_botBlockingDefinitions != null && _botBlockingDefinitions.Count > 0)
            {
                return;
            }

            // Reached when no definitions were loaded, so requests are not inspected.
            _enabled = false;
        }

        public void OnRequestStart(ProtectInfo protectInfo)
        {
            if (!_enabled)
            {
                return;
            }

            // Get the user agent
            var userAgent = protectInfo.RequestData?.GetHeaderValue("User-Agent");
            // A missing or empty header is never treated as a bot match.
            if (userAgent is null || string.IsNullOrEmpty(userAgent))
            {
                return;
            }

            // Check for a bot match
            if (_useAgentLib)
            {
                // The header is passed to AgentLib under the lowercase name, restricted to
                // bot-blocker rules.
                var result = _protectAgentLib.EvaluateHeaderInput("user-agent", userAgent, RuleTypes.BotBlocker, EvalOptions.PreferWorthWatching);

                // Only a BotBlocker result counts; a null result list gives null and the request
                // passes.
                var userAgentResult = result?.FirstOrDefault(x => x.RuleType == RuleType.BotBlocker);
                if (userAgentResult is null)
                {
                    Logger.Trace(() => $"User Agent - \"{userAgent}\" - evaluated using {nameof(AgentLib)}. No Result");
                    return;
                }

                // The matched id bytes are decoded as UTF-8 and trailing NUL characters are
                // trimmed to get the bot name for the log and sample. Missing ids give an empty
                // name.
                var matchingBot = Encoding.UTF8.GetString(userAgentResult.MatchedIds ?? Array.Empty<byte>()).TrimEnd('\0');
                Logger.Debug(() => $"User Agent - \"{userAgent}\" - {nameof(AgentLib)} matched the disallowed value: {matchingBot}, Score: {userAgentResult.Score}");

                // The finally block always throws, so the request is blocked even when reporting
                // fails; a reporting exception is only logged as a warning.
                try
                {
                    ReportBotBlockEvent(userAgent, matchingBot, protectInfo);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, $"Could not record bad bot event for user agent: {userAgent}. Matching bot: {matchingBot}.");
                }
                finally
                {
                    // Throws - Unavoidable.
                    // Caught in ExecuteRequestHandlerFinishWrapper
                    throw new AttackBlockedException("Bad bot signature matched. Response blocked.");
                }
            }

            // Fallback to using agent scanning
            else if (_botSearcher is not null && _startsWithBots is not null)
            {
                // Search the user agent value
                foreach (var match in _botSearcher.Search(userAgent))
                {
                    // Example: with "curl" defined as start-anchored, the header "curl/7.0"
                    // matches at index 0 and is blocked, while "my curl" matches at index 3 and is
                    // skipped. A bot string listed both anchored and unanchored is in the set, so
                    // its non-initial matches are skipped as well.
                    if (_startsWithBots.Contains(match.Word) && match.Index > 0)
                    {
                        continue;
                    }

                    // The first match that is not skipped ends the loop, because the finally block
                    // below throws.
                    string matchingBot = match.Word;
                    Logger.Debug(() => $"User Agent - \"{userAgent}\" - matched the disallowed value: {matchingBot}.");
                    try
                    {
                        ReportBotBlockEvent(userAgent, matchingBot, protectInfo);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, $"Could not record bad bot event for user agent: {userAgent}. Matching bot: {matchingBot}.");
                    }
                    finally
                    {
                        // Throws - Unavoidable.
                        // Caught in ExecuteRequestHandlerFinishWrapper
                        throw new AttackBlockedException("Bad bot signature matched. Response blocked.");
                    }
                }
            }
        }

        /// <summary>
        /// Writes a bot-block log entry, then records a sample that is marked as blocked on entry,
        /// with the User-Agent header stored as a confirmed attack input.
        /// </summary>
        private void ReportBotBlockEvent(string userAgent, string matchingBot, ProtectInfo protectInfo)
        {
            string logMessage = $"User agent {userAgent} matched the disallowed value {matchingBot}";
            _protectLogs.LogBotBlock(logMessage, protectInfo);

            // Create, populate, and send sample
            var sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(new BotBlockerDetailsDTM { Bot = matchingBot, UserAgent = userAgent })),
                Blocked = true,
                Input = new UserInputDTM
                {
                    Type = UserInputType.HEADER,
                    Name = "User-Agent",
                    Value = userAgent,
                    DocumentType = UserInputDocumentType.NORMAL,
                    Time = System.DateTime.UtcNow,
                    ConfirmedAttack = true
                }
            };
            // The sample timestamp is taken from the input's time, so both carry the same UTC
            // instant.
            sample.Timestamp = new ProtectRuleSampleTimestamp(sample.Input.Time);

            // Records the sample under the bot-blocker rule id with the blocked-on-entry result.
            _sampleRecorder.RecordSample(protectInfo, RuleId, sample, RuleAttackResult.BlockedOnEntry, false);
        }
    }
}
