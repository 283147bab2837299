/*
 * Stops requests whose remote or forwarded IP matches a configured blacklist entry. Configure
 * builds the parsed entry array and a has-entries flag from the settings. OnRequestStart scans
 * that array at the start of a request. On the first match it logs, records a sample through
 * RecordBlacklistEvent, then throws AttackBlockedException to end the request. Configure must run
 * before OnRequestStart, because until then the flag is false and every request passes unchecked.
 */
using System;
using System.Collections.Generic;
using DalteNo;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Model.Http;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Sensors.Loggers.Protect;
using Newtonsoft.Json.Linq;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.IpAddress;
using DalteNo.TeamServerMessages.AppCreate;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    public class IpBlacklistHandler : IIpBlacklistHandler
    {
        /// <summary>
        /// Rule identifier given to the sample recorder with each blocked-request sample.
        /// </summary>
        private const string RuleId = "ip-blacklist";
        
        private static readonly IpBlocklistEntry[] _emptyArray = new IpBlocklistEntry[0];
        
        private IpBlocklistEntry[] _ipBlacklist;
        /// <summary>
        /// Set in Configure together with _ipBlacklist, so OnRequestStart can return early without
        /// reading the array.
        /// </summary>
        private bool _hasIpBlocks;

        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;

        public IpBlacklistHandler(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
        }

        /// <summary>
        /// appSettings is not read here. The blacklist comes only from protectSettings.
        /// </summary>
        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            _ipBlacklist = GetIpBlacklist(protectSettings);
            _hasIpBlocks = _ipBlacklist.Length > 0;
        }


        /// <summary>
        /// Null or empty settings give the shared empty array. Filters that convert to null are
        /// skipped, so the array can be shorter than the settings list.
        /// </summary>
        private IpBlocklistEntry[] GetIpBlacklist(ProtectSettings protectSettings)
        {
            if (protectSettings?.IpBlacklists == null || protectSettings.IpBlacklists.Count == 0)
            {
                return _emptyArray;
            }

            var list = new List<IpBlocklistEntry>();

            foreach (var filter in protectSettings.IpBlacklists)
            {
                var entry = IPUtil.ConvertToBlocklistEntry(filter);
                if (entry != null)
                {
                    list.Add(entry);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Entries are tried in order, and for each entry the remote IP is tested before the
        /// X-Forwarded-For IP. If both addresses match the same entry, the remote IP is the one
        /// recorded, and only the first matching entry counts.
        /// </summary>
        public void OnRequestStart(RequestData request)
        {
            if (!_hasIpBlocks)
            {
                return;
            }

            var remoteIp = request.ProtectContext.RemoteIp;
            var xForwardFor = request.ProtectContext.XForwardedForIp;

            for (var i = 0; i < _ipBlacklist.Length; i++)
            {
                var blockEntry = _ipBlacklist[i];

                if (!string.IsNullOrEmpty(remoteIp) && IPUtil.IpAddressMatchesBlocklistEntry(remoteIp,
                        blockEntry))
                {
                    // The lambda means the message text is built only if debug logging evaluates
                    // it.
                    Logging.LogDebug(
                        () => $"ip-blacklist > rule: {blockEntry.Uuid} > blacklisted address: {blockEntry.StringAddress} > IpAddress: {remoteIp} > x-forwarded-for: {xForwardFor} > matched");
                    RecordBlacklistEvent(request, blockEntry, remoteIp);
                    // The sample is recorded before this throw, so it exists even though the
                    // request is stopped here.
                    throw new AttackBlockedException($"IP Address is on blacklist: {blockEntry.StringAddress}");
                }

                if (!String.IsNullOrEmpty(xForwardFor) && IPUtil.IpAddressMatchesBlocklistEntry(xForwardFor,
                        blockEntry))
                {
                    Logging.LogDebug(
                        () => $"ip-blacklist > rule: {blockEntry.Uuid} > blacklisted address: {blockEntry.StringAddress} > IpAddress: {remoteIp} > x-forwarded-for: {xForwardFor} > matched");
                    // On this path the forwarded address, not the remote one, is recorded as the
                    // offending input.
                    RecordBlacklistEvent(request, blockEntry, xForwardFor);
                    throw new AttackBlockedException($"IP Address is on blacklist: {blockEntry.StringAddress}");
                }
            }
        }

        /// <summary>
        /// Any exception while logging or building the sample is caught and written as a warning. A
        /// failure here therefore never takes the place of the AttackBlockedException that the
        /// caller throws next.
        /// </summary>
        private void RecordBlacklistEvent(RequestData requestData, IpBlocklistEntry blockEntry, string remoteIp)
        {
            try
            {
                var message = $"For IpAddress {remoteIp} on blocklist: {blockEntry.StringAddress} of rule {blockEntry.Uuid}";
                _protectLogs.LogIPBlacklistMatch(blockEntry.Uuid, message);
                var sample = new ProtectRuleSampleDTM();
                // The serialized details go in as raw JSON, so they are written as-is and not
                // escaped again as a string.
                sample.Details = new JRaw(JsonUtil.SerializeObject(new IPBlacklistDetailsDTM
                {
                    Ip = remoteIp,
                    Uuid = blockEntry.Uuid,
                }));
                sample.Blocked = true;
                sample.Input = new UserInputDTM
                {
                    Type = UserInputType.UNKNOWN,
                    Name = "remote IP",
                    Value = remoteIp,
                    DocumentType = UserInputDocumentType.NORMAL,
                    Time = DateTime.UtcNow,
                    ConfirmedAttack = true,
                };
                // The timestamp reuses the input's time, so both record the same instant.
                sample.Timestamp = new ProtectRuleSampleTimestamp(sample.Input.Time);
                // The result is reported as blocked on entry, which matches the exception the
                // caller throws right after.
                _sampleRecorder.RecordSample(requestData, RuleId, sample, RuleAttackResult.BlockedOnEntry, false);
            }
            catch (Exception e)
            {
                Logging.LogWarning("Failed to record IPBlacklist event: " + e);
            }
        }
    }
}
