/*
 * Blocks requests whose User-Agent header contains a configured bad-bot signature.
 * ConfigureSearchers reads the enable flag and the signature list, then builds a case-insensitive
 * Aho-Corasick searcher over every signature and a set of the signatures that must appear at the
 * start of the header. Configure later re-derives the enabled flag from the same config flag and
 * the stored list. OnRequestStart scans the header and skips start-anchored signatures found past
 * position 0. For the first remaining match it records a sample and throws AttackBlockedException
 * to stop the request; the other lifecycle callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using DalteNo.Utilities.AhoCorasick;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;
using LanlaTra.Product.Protect;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTraNetFramework.Sensors;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Protect implementation for blocking "bad" bots specified via the SecurityConfiguration object
    /// </summary>
    public class BotBlockingListener : IListenRequestLifecycle
    {
        #region Constants

        /// <summary>
        /// Rule name under which every blocked-bot sample is recorded.
        /// </summary>
        private const string RULE_NAME = "bot-blocker";

        #endregion

        #region Private Members

        private readonly IConfiguration _config;
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager protectLogs;
        
        /// <summary>
        /// Guards OnRequestStart. It ends up true only when the config flag is on and a non-empty
        /// signature list was stored, and in that case ConfigureSearchers has also built the
        /// searcher and the anchor set.
        /// </summary>
        private bool _enabled;

        private List<BotBlockDefinition> _badBotBlocks;
        /// <summary>
        /// Signatures flagged IsStartAnchor. The set ignores case so that lookups agree with the
        /// case-insensitive hits returned by the searcher.
        /// </summary>
        private HashSet<string> _startingAnchoredBotSignatures;

        private AhoCorasickStringSearcher _badBotSearcher;

        #endregion

        #region Constructor

        public BotBlockingListener(IConfiguration config, IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            _config = config;
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            this.protectLogs = protectLogs;
        }

        #endregion

        #region ConfigureSearchers

        /// <summary>
        /// Configures the bad bot searcher
        /// </summary>
        /// <param name="searcherSettings">Searcher settings holding the bad bot definitions</param>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            // The flag is checked first; when it is off, the list, set and searcher keep whatever
            // an earlier call left in them.
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable");

            if (!_enabled)
            {
                return;
            }

            // A null list becomes empty so Count below cannot throw; with zero entries the
            // listener switches off and no searcher is built.
            _badBotBlocks = searcherSettings.BadBotBlocks ?? new List<BotBlockDefinition>();

            _enabled = _badBotBlocks.Count > 0;

            if (_enabled)
            {
                // Duplicate anchored signatures collapse into one set entry, and membership
                // ignores case.
                _startingAnchoredBotSignatures = new HashSet<string>(
                    _badBotBlocks.Where(obb => obb.IsStartAnchor).Select(obb => obb.Bot), 
                    StringComparer.OrdinalIgnoreCase);
                _badBotSearcher = new AhoCorasickStringSearcher(CharComparer.OrdinalIgnoreCase,
                    _badBotBlocks.Select(signature => signature.Bot));
            }
        }

        #endregion

        #region Configure

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            // This is a null-lifted comparison: if ConfigureSearchers never stored a list,
            // `_badBotBlocks?.Count > 0` is false, so the listener stays off even when the flag is
            // on.
            _enabled = _config.GetBoolValue("protect.rules.bot-blocker.enable") && _badBotBlocks?.Count > 0;
        }

        #endregion

        #region OnParameterResolved

        public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
        {
            // noop
        }

        #endregion

        #region OnRequestEnd

        public void OnRequestEnd(RequestContext request, ResponseDefinition response)
        {
            // noop
        }

        #endregion

        #region OnRequestStart

        public void OnRequestStart(RequestContext request)
        {
            if (!_enabled)
            {
                return;
            }

            // A missing or empty header cannot match anything, so the request passes unchecked.
            string userAgent = request.GetHeaderValue("User-Agent");
            if (string.IsNullOrEmpty(userAgent))
            {
                return;
            }


            // Each hit carries its position (Index) and the matched signature (Word). For an
            // anchored signature "abc", the header "abc/2.0" gives Index 0 and is blocked, while
            // "x abc" gives Index 2 and is skipped, so the loop moves on to the next hit.
            foreach (var bad in _badBotSearcher.Search(userAgent))
            {
                bool anchoredPastStart = bad.Index > 0 && _startingAnchoredBotSignatures.Contains(bad.Word);
                if (anchoredPastStart)
                {
                    continue;
                }

                Logging.LogDebug(()=> $"User Agent - {userAgent} - matched the disallowed value: {bad.Word}.");
                // Recording failures are downgraded to a warning, and the finally block throws in
                // every case. The first hit that is not skipped therefore always blocks the
                // request, and any later hits are never examined.
                try
                {
                    RecordEvent(userAgent, bad.Word);
                }
                catch (Exception ex)
                {
                    Logging.LogWarning("Could not record bad bot event: " + ex);
                }
                finally
                {
                    // throw the exception so the request is blocked
                    throw new AttackBlockedException("Bad bot signature matched.  Response blocked.");
                }
            }
        }

        #endregion

        #region RecordEvent

        /// <summary>
        /// Logs the match to the protect log and builds a sample. The sample holds bot/user-agent
        /// details as raw JSON and the User-Agent header as a confirmed-attack input, and is
        /// recorded as BlockedOnEntry against the request from the injected request context rather
        /// than a passed-in request.
        /// </summary>
        private void RecordEvent(string userAgent, string badBotSignature)
        {
            var message = $"User agent {userAgent} matched the disallowed value {badBotSignature}";
            protectLogs.LogBotBlock(message);

            var sample = new ProtectRuleSampleDTM();

            var details = new BotBlockerDetailsDTM
            {
                Bot = badBotSignature,
                UserAgent = userAgent,
            };
            // JRaw embeds the already serialized string as-is instead of parsing it again.
            sample.Details = new JRaw(JsonUtil.SerializeObject(details));
            sample.Blocked = true;

            sample.Input = new UserInputDTM
            {
                Type = UserInputType.HEADER,
                Name = "User-Agent",
                Value = userAgent,
                DocumentType = UserInputDocumentType.NORMAL,
                Time = DateTime.UtcNow,
                ConfirmedAttack = true,
            };
            // The timestamp reuses the input's time, so both fields carry the same UtcNow value.
            sample.Timestamp = new ProtectRuleSampleTimestamp(sample.Input.Time);
            _sampleRecorder.RecordSample(_requestContext.Current, RULE_NAME, sample, RuleAttackResult.BlockedOnEntry, false);
        }

        #endregion

        #region IRequestLifecycle

        /// <inheritdoc cref="IListenRequestLifecycle.OnBodyInputReceived"/>
        public void OnBodyInputReceived(RequestContext request, Sensors.BodyParsing.BodyParsingInput input) { }

        /// <inheritdoc cref="IListenRequestLifecycle.OnFileUploadResolved"/>
        public void OnFileUploadResolved(RequestContext context, string fileName) { }


        #endregion
    }
}
