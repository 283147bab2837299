/*
 * Checks each request's client addresses against a configured IP denylist and blocks requests that
 * match. Configure turns the settings' denylist filters into entries and caches whether any exist.
 * OnRequestStart then compares the remote address and each forwarded address against every entry.
 * On a match it logs the match, records a blocked sample and throws AttackBlockedException to stop
 * the request. Until Configure has run, the list is empty and nothing is blocked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Protect.Rules;
using LanlaTra.Sensors.Loggers.Protect;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    public class IpDenylistHandler : IIpDenylistHandler
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("IpDenylistHandler");

        /// <summary>
        /// Shared default list, used both before configuration and when settings carry no
        /// denylists; the shown code only reads it.
        /// </summary>
        private static readonly List<IpBlocklistEntry> EmptyArray = new List<IpBlocklistEntry>();

        private const string RuleId = "ip-denylist";

        private List<IpBlocklistEntry> _ipDenylist = EmptyArray;

        /// <summary>
        /// Cached result of Configure, so requests skip the loop cheaply when no usable entries
        /// exist.
        /// </summary>
        private bool _hasIpBlocks;

        private readonly IProtectSampleRecorder _sampleRecorder;

        private readonly IProtectLogsManager _protectLogs;

        public IpDenylistHandler(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            _ipDenylist = GetIpDenylist(protectSettings);
            // The flag follows the converted list, not the raw settings. For example, three
            // filters of which none convert give an empty list and leave blocking off.
            _hasIpBlocks = _ipDenylist.Count > 0;
        }

        /// <summary>
        /// Filters whose conversion returns null are dropped. For example, three filters with one
        /// unconvertible yield two entries.
        /// </summary>
        private List<IpBlocklistEntry> GetIpDenylist(ProtectSettings protectSettings)
        {
            if (protectSettings.IpDenylists == null || protectSettings.IpDenylists.Count == 0)
            {
                return EmptyArray;
            }

            List<IpBlocklistEntry> list = new List<IpBlocklistEntry>();
            foreach (var ipFilter in protectSettings.IpDenylists)
            {
                IpBlocklistEntry entry = IPUtil.ConvertToBlocklistEntry(ipFilter);
                if (entry == null)
                {
                    continue;
                }

                list.Add(entry);
            }
            return list;
        }

        public void OnRequestStart(RequestData request)
        {
            int blockEntryIndex;
            if (!_hasIpBlocks)
            {
                return;
            }
            // Either value may be null when the request has no protect context; a null remote
            // address is then never matched.
            IPAddress remoteIp = request.ProtectContext?.RemoteIpAddress;
            List<IPAddress> xForwardedIps = request.ProtectContext?.ForwardedIpAddresses;
            // Entries form the outer loop. The first entry in list order that matches any address
            // wins, and for each entry the remote address is tested before the forwarded ones.
            for (blockEntryIndex = 0; blockEntryIndex < _ipDenylist.Count; blockEntryIndex++)
            {
                IpBlocklistEntry blockEntry = _ipDenylist[blockEntryIndex];
                if (remoteIp != null && IPUtil.IpAddressMatchesBlocklistEntry(remoteIp, blockEntry))
                {
                    Logger.Debug(() => $"Remote IP {blockEntry.Uuid} matched denylist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={xForwardedIps})"); // deferred evaluation
                    RecordDenylistEvent(request, blockEntry, remoteIp.ToString());
                    // The exception is thrown only after the match is recorded, so reporting
                    // happens even though the request is aborted here.
                    throw new AttackBlockedException($"IP Address {blockEntry.StringAddress} matched IP denylist.  Response blocked.");
                }
                // A missing forwarded list skips only the forwarded check; later entries are still
                // tested against the remote address.
                if (xForwardedIps == null)
                {
                    continue;
                }
                for (int i = 0; i < xForwardedIps.Count; i++)
                {
                    IPAddress ipAddress = xForwardedIps[i];
                    if (IPUtil.IpAddressMatchesBlocklistEntry(ipAddress, blockEntry))
                    {
                        Logger.Debug(() => $"X-Forward IP {blockEntry.Uuid} matched denylist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={ipAddress})"); // deferred evaluation
                        RecordDenylistEvent(request, blockEntry, ipAddress.ToString());
                        throw new AttackBlockedException($"IP Address {blockEntry.StringAddress} matched IP denylist.  Response blocked.");
                    }
                }
            }
        }

        private void RecordDenylistEvent(RequestData requestData, IpBlocklistEntry blockEntry, string remoteIp)
        {
            // Reporting failures are caught and logged, so they never stop the caller from
            // throwing the block exception.
            try
            {
                // This descriptive text is passed to the protect log as its trace; no real stack
                // is captured.
                string stackTrace = $"IP Address {remoteIp} matched the disallowed value {blockEntry.StringAddress} in the IP denylist {blockEntry.Uuid}";

                _protectLogs.LogIPDenylistMatch(blockEntry.Uuid, stackTrace);

                ProtectRuleSampleDTM ipSamples = new ProtectRuleSampleDTM();
                ipSamples.Details = new JRaw(
                    JsonUtil.SerializeObject(
                        new IPDenylistDetailsDTM
                        { Ip = remoteIp, Uuid = blockEntry.Uuid }));
                ipSamples.Blocked = true;
                ipSamples.Input = new UserInputDTM
                {
                    Type = UserInputType.UNKNOWN,
                    Name = "IP Address",
                    Value = remoteIp,
                    DocumentType = UserInputDocumentType.NORMAL,
                    Time = DateTime.UtcNow,
                    ConfirmedAttack = true
                };
                // The timestamp is built from the input's own time so both carry the same instant.
                ipSamples.Timestamp = new ProtectRuleSampleTimestamp(ipSamples.Input.Time);

                // Samples are always reported as blocked on entry and confirmed, because the request
                // is blocked.
                _sampleRecorder.RecordSample(requestData, RuleId, ipSamples, RuleAttackResult.BlockedOnEntry, false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error logging IP denylist event.");
            }
        }
    }
}
