/*
 * Blocks requests whose User-Agent header matches a configured bot signature. The constructor
 * sorts each definition into one of four lists, split by whether it must match at the start of the
 * header and whether case matters. OnRequestStart checks the header against those lists in a fixed
 * order. On a hit it writes a debug log, reports a sample through ReportBotBlockEvent, and throws
 * AttackBlockedException to stop the request. The other lifecycle hooks do nothing.
 */
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Plugins.Rasp.RequestLifecycleListeners;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers.Protect;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Sensors.Rasp.RequestLifecycleListeners
{
    public class BotBlockingListener : IListenRequestLifecycle
    {
        public const string ruleId = "bot-blocker";

        /// <summary>
        /// These pattern lists are filled only when blocking is enabled and stay null otherwise,
        /// which is why OnRequestStart checks _enabled before it reads them.
        /// </summary>
        private List<string> _containsPatterns;
        private List<string> _containsPatternsCI;
        private List<string> _startsWithPatterns;
        private List<string> _startsWithPatternsCI;
        private bool _enabled;

        private readonly IProtectLogsManager _protectLogs;
        
        public BotBlockingListener(List<BotBlockDefinition> botBlockingSettings, IProtectLogsManager protectLogs)
        {
            // Null settings and empty settings both give false, because a lifted comparison of a
            // null Count against 0 is false.
            this._enabled = botBlockingSettings?.Count > 0;
            if (_enabled)
            {
                // The two flags split the definitions into four disjoint groups, so each
                // definition lands in exactly one list. Example: a start-anchored,
                // case-insensitive entry "curl" goes only to _startsWithPatternsCI.
                this._containsPatterns = botBlockingSettings.Where(b => !b.IsStartAnchor && b.IsCaseSensitive).Select(b => b.Bot).ToList();
                this._containsPatternsCI = botBlockingSettings.Where(b => !b.IsStartAnchor && !b.IsCaseSensitive).Select(b => b.Bot).ToList();

                this._startsWithPatterns = botBlockingSettings.Where(b => b.IsStartAnchor && b.IsCaseSensitive).Select(b => b.Bot).ToList();
                this._startsWithPatternsCI = botBlockingSettings.Where(b => b.IsStartAnchor && !b.IsCaseSensitive).Select(b => b.Bot).ToList();
            }

            _protectLogs = protectLogs;
        }

        public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
        {

        }

        public void OnRequestEnd(RequestContext request, ResponseDefinition response)
        {

        }

        public void OnRequestStart(RequestContext request)
        {
            if (!_enabled)
            {
                return;
            }

            string userAgent = request.GetHeaderValue("User-Agent");
            // A request with no User-Agent or an empty one is never blocked here.
            if (String.IsNullOrEmpty(userAgent))
            {
                return;
            }

            // The lists are searched in a fixed order and the first hit wins: case-sensitive
            // prefixes, then case-sensitive substrings, then case-insensitive prefixes and
            // case-insensitive substrings. Example: with "Bot" as a case-sensitive substring and
            // "bot" as a case-insensitive prefix, the agent "botX Bot" reports "Bot".
            string matchingBot = _startsWithPatterns.Find(token => userAgent.StartsWith(token, StringComparison.Ordinal));
            if (matchingBot == null)
            {
                // String.Contains(string) compares ordinally and with case, matching the ordinal
                // prefix check above.
                matchingBot = _containsPatterns.Find(token => userAgent.Contains(token));
            }
            if (matchingBot == null)
            {
                matchingBot = _startsWithPatternsCI.Find(token => userAgent.StartsWith(token, StringComparison.OrdinalIgnoreCase));
            }
            if (matchingBot == null)
            {
                // IndexOf with OrdinalIgnoreCase gives a case-insensitive substring test, and any
                // result of 0 or more means the token was found.
                matchingBot = _containsPatternsCI.Find(token => userAgent.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // if we found a match, log it
            if (matchingBot != null)
            {
                Logging.Log(LoggingLevel.Debug, () => $"User Agent - {userAgent} - matched the disallowed value: {matchingBot}.");
                // A failure while reporting is only logged as a warning. The throw in finally runs
                // either way, so a matching request is blocked even if no sample could be
                // recorded.
                try
                {
                    this.ReportBotBlockEvent(userAgent, matchingBot);
                }
                catch (Exception e)
                {
                    Logging.LogWarning("Could not record bad bot event: " + e);
                }
                finally
                {
                    throw new AttackBlockedException("Bad bot signature matched.  Response blocked.");
                }
            }
        }

        /// <summary>
        /// Writes a protect log line and records a sample under the bot-blocker rule id. The
        /// details hold the matched token and the full agent string, and the input marks the header
        /// as a blocked, confirmed attack.
        /// </summary>
        private void ReportBotBlockEvent(string userAgent, string matchingBot)
        {
            string message = "User agent " + userAgent + " matched the disallowed value " + matchingBot;
            _protectLogs.LogBotBlock(message);
            RaspRuleSampleDTM sample = new RaspRuleSampleDTM();
            sample.Details = new JRaw(JsonUtil.SerializeObject(new BotBlockerDetailsDTM { Bot = matchingBot, UserAgent = userAgent}));
            sample.Blocked = true;
            sample.Input = new UserInputDTM
            {
                Type = UserInputType.HEADER,
                Name = "User-Agent",
                Value = userAgent,
                DocumentType = UserInputDocumentType.STRING,
                Time = DateTime.UtcNow,
                ConfirmedAttack = true
            };
            // The sample timestamp reuses the input's Time, so both carry the same instant.
            sample.Timestamp = new RaspRuleSampleTimestamp(sample.Input.Time);
            RaspManager.Instance.SampleRecorder.RecordSample(BotBlockingListener.ruleId, sample, RuleAttackResult.BlockedOnEntry, false);
        }

        public void OnBodyInputReceived(RequestContext request, BodyParsingInput input)
        {

        }

        public void OnFileUploadResolved(RequestContext context, string fileName)
        {

        }
    }
}
