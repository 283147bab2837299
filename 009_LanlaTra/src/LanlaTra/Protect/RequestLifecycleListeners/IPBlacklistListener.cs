/*
 * Blocks requests whose remote address or X-Forwarded-For address matches a configured IP
 * blocklist entry. Configure converts the IpBlacklists filters from ProtectSettings into entries,
 * drops any the converter rejects, and enables the listener only when at least one entry remains.
 * OnRequestStart walks the entries in order and tests the remote IP before the forwarded IP for
 * each one. The first match is logged, recorded as a sample and ends the request with
 * AttackBlockedException. Recording failures are swallowed, so they never prevent the block.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Protect.Validators;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Model;
using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Protect implementation for blocking disallowed IP (requests coming from a disallowed IP)
    /// </summary>
    public class IPBlacklistListener : IListenRequestLifecycle
    {
        #region Constants

        private const string RULE_NAME = "ip-blacklist";
        /// <summary>
        /// A single shared empty array lets blockEntries stay non-null, so Length checks and loops
        /// work before any settings arrive.
        /// </summary>
        private static readonly IpBlocklistEntry[] EMPTY_ENTRIES = new IpBlocklistEntry[0];

        #endregion

        #region Private Members

        /// <summary>
        /// This array is replaced wholesale on each Configure call rather than merged.
        /// </summary>
        private IpBlocklistEntry[] blockEntries = EMPTY_ENTRIES;

        private bool enabled;
        private readonly IProtectSampleRecorder sampleRecorder;
        private readonly IProtectLogsManager protectLogs;

        #endregion

        #region Constructor

        public IPBlacklistListener(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            this.sampleRecorder = sampleRecorder;
            this.protectLogs = protectLogs;
        }

        #endregion

        #region Configure

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            // Both fields are reassigned on every call, so later settings without blacklists
            // disable the listener again.
            blockEntries = ConvertToEntries(protectSettings);
            enabled = blockEntries.Length > 0;
        }

        private IpBlocklistEntry[] ConvertToEntries(ProtectSettings protectSettings)
        {
            // Null settings, a null list or an empty list all yield the shared empty array.
            if (protectSettings?.IpBlacklists == null || protectSettings.IpBlacklists.Count == 0)
            {
                return EMPTY_ENTRIES;
            }

            var entries = new List<IpBlocklistEntry>();

            foreach (IPFilter filter in protectSettings.IpBlacklists)
            {
                // A null result means the filter could not be converted and is skipped. For
                // example, three filters with one rejected give two entries.
                IpBlocklistEntry entry = IPUtil.ConvertToBlocklistEntry(filter);
                if (entry != null)
                {
                    entries.Add(entry);
                }
            }

            return entries.ToArray();
        }
        #endregion

        #region ConfigureSearchers

        /// <inheritdoc cref="IWordListener.ConfigureSearchers"/>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings) { }

        #endregion

        #region OnRequestStart

        /// <inheritdoc cref="IListenRequestLifecycle.OnRequestStart"/>
        public void OnRequestStart(RequestContext request)
        {
            if (!enabled)
            {
                return;
            }

            // Either address may be null or empty; an empty address is simply not tested against
            // any entry.
            string remoteIp = request.ProtectContext.RemoteIp;
            string xForwarded = request.ProtectContext.XForwardedForIp;

            // Entry order decides which match wins. If the remote IP matches entry 2 and the
            // forwarded IP matches entry 1, entry 1 blocks the request via the forwarded address,
            // because that entry is reached first.
            for (int c = 0; c < blockEntries.Length; c++)
            {
                IpBlocklistEntry entry = blockEntries[c];

                if (!string.IsNullOrEmpty(remoteIp) && IPUtil.IpAddressMatchesBlocklistEntry(remoteIp, entry))
                {
                    Logging.LogDebug(() => $"Remote IP {entry.Uuid} matched blacklist {entry.StringAddress} (IP={remoteIp}, X-Forwarded-For={xForwarded})");
                    RecordBlacklistEvent(request, entry, remoteIp);
                    throw new AttackBlockedException("IP Address " + entry.StringAddress + " matched ip blacklist.  Response blocked.");
                }

                // The forwarded address is checked only after the remote address missed this same
                // entry.
                if (string.IsNullOrEmpty(xForwarded) || !IPUtil.IpAddressMatchesBlocklistEntry(xForwarded, entry))
                {
                    continue;
                }

                Logging.LogDebug(() => $"X-Forward IP {entry.Uuid} matched blacklist {entry.StringAddress} (IP={remoteIp}, X-Forwarded-For={xForwarded})");
                    // The sample records the forwarded address as the matching value, while the
                    // exception message names the entry's configured address.
                    RecordBlacklistEvent(request, entry, xForwarded);
                    throw new AttackBlockedException("IP Address " + entry.StringAddress + " matched ip blacklist.  Response blocked.");

            }

        }
        #endregion

        #region ReportBlacklistEvent

        /// <summary>
        /// Reports a sanitized event to Protect
        /// </summary>
        /// <param name="request">RequestContext being serviced</param>
        /// <param name="blacklistEntry">IP address entry</param>
        /// <param name="matchingIpAddress">IP address (as received from the request) which matched the blacklist entry</param>
        private void RecordBlacklistEvent(RequestContext request, IpBlocklistEntry blacklistEntry, string matchingIpAddress)
        {
            // Any failure in logging, serialization or recording becomes a warning only. The
            // caller throws AttackBlockedException afterwards regardless.
            try
            {
                var message = $"IP Address {matchingIpAddress} matched the disallowed value {blacklistEntry.StringAddress} in the IP Blacklist {blacklistEntry.Uuid}";
                protectLogs.LogIPBlacklistMatch(blacklistEntry.Uuid,message);

                var sample = new ProtectRuleSampleDTM();

                var details = new IPBlacklistDetailsDTM()
                {
                    Ip = matchingIpAddress,
                    Uuid = blacklistEntry.Uuid,
                };

                sample.Details = new JRaw(JsonUtil.SerializeObject(details));
                sample.Blocked = true;

                // The input is typed UNKNOWN under a fixed name, so the sample shows only the
                // matching value, not whether it came from the remote or the forwarded address.
                sample.Input = new UserInputDTM()
                {
                    Type = UserInputType.UNKNOWN,
                    Name = "IP Address",
                    Value = matchingIpAddress,
                    DocumentType = UserInputDocumentType.NORMAL,
                    Time = DateTime.UtcNow,
                    ConfirmedAttack = true,
                };
                sample.Timestamp = new ProtectRuleSampleTimestamp(sample.Input.Time);

                // The sample is recorded against the request being serviced, marked
                // BlockedOnEntry.
                this.sampleRecorder.RecordSample(request, RULE_NAME, sample, RuleAttackResult.BlockedOnEntry, false);

            }
            catch (Exception ex)
            {
                Logging.LogWarning("Error logging ip blacklist event: " + ex);
            }
        }

        #endregion

        #region IRequestLifecycle

        /// <inheritdoc cref="IListenRequestLifecycle.OnParameterResolved"/>
        public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues) { }

        /// <inheritdoc cref="IListenRequestLifecycle.OnRequestEnd"/>
        public void OnRequestEnd(RequestContext request, ResponseDefinition response) { }

        /// <inheritdoc cref="IListenRequestLifecycle.OnBodyInputReceived"/>
        public void OnBodyInputReceived(RequestContext request, Sensors.BodyParsing.BodyParsingInput input) { }

        /// <inheritdoc cref="IListenRequestLifecycle.OnFileUploadResolved"/>
        public void OnFileUploadResolved(RequestContext context, string fileName) { }

        #endregion
    }
}
