/*
 * Blocks requests whose remote IP, or any forwarded IP, matches an entry of the configured IP
 * denylist. Configure converts the settings' IP filters into blocklist entries and records whether
 * any remain, so OnRequestStart returns at once when there are none. OnRequestStart walks the
 * entries in order and tests the remote address before the forwarded ones for each entry. The
 * first hit is written to the Protect log and recorded as a rule sample, and
 * AttackBlockedException then stops the request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using LanlaTra.Model.Http;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.IpAddress;
using DalteNo.Logs;
using LanlaTra.Model;
using DalteNo.TeamServerMessages.AppCreate;
using NLog;
using LanlaTra.Protect.Rules;
using DalteNo.TeamServerMessages.ApplicationActivity;
using Newtonsoft.Json.Linq;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Serialization;
using LanlaTra.Sensors.Loggers.Protect;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    public class IpDenylistHandler : IIpDenylistHandler
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("IpDenylistHandler");
        private const string RuleId = "ip-denylist";
        private bool _hasIpBlocks = false;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;
        /// <summary>
        /// Returned whenever no filters are configured, so _ipDenylist is never null; the code here
        /// only reads it.
        /// </summary>
        private static readonly List<IpBlocklistEntry> EmptyArray = new List<IpBlocklistEntry>();
        private List<IpBlocklistEntry> _ipDenylist = EmptyArray;

        public IpDenylistHandler(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            // The list is rebuilt and assigned whole on each call rather than edited in place, and
            // the flag follows its count.
            _ipDenylist = GetIpDenylist(protectSettings);
            _hasIpBlocks = _ipDenylist.Count > 0;
        }

        private List<IpBlocklistEntry> GetIpDenylist(ProtectSettings protectSettings)
        {
            if (protectSettings.IpDenylists == null || protectSettings.IpDenylists.Count == 0)
            {
                return EmptyArray;
            }
            List<IpBlocklistEntry> ipDenylist = new List<IpBlocklistEntry>();
            foreach (IPFilter ipFilter in protectSettings.IpDenylists)
            {
                // Filters whose conversion does not yield an IpBlocklistEntry are dropped
                // silently; if none convert, _hasIpBlocks ends up false.
                if (IPUtil.ConvertToBlocklistEntry(ipFilter) is IpBlocklistEntry entry)
                {
                    ipDenylist.Add(entry);
                }
            }
            return ipDenylist;
        }

        public void OnRequestStart(RequestData request)
        {
            if (!_hasIpBlocks)
            {
                return;
            }

            // Without a ProtectContext both values are null; the loop still runs, but neither
            // check can match, so the request passes.
            IPAddress remoteIp = request.ProtectContext?.RemoteIpAddress;
            List<IPAddress> xForwardedIps = request.ProtectContext?.ForwardedIpAddresses;

            // Entry order decides what is reported: an earlier entry that matches a forwarded IP
            // wins over a later entry that matches the remote IP.
            for (int i = 0; i < _ipDenylist.Count; ++i)
            {
                IpBlocklistEntry blockEntry = _ipDenylist[i];

                if (remoteIp != null && IPUtil.IpAddressMatchesBlocklistEntry(remoteIp, blockEntry))
                {
                    Logger.Debug(() => $"Remote IP {blockEntry.Uuid} matched denylist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={xForwardedIps})");
                    // The address that matched is recorded, not the entry's configured address.
                    RecordDenylistEvent(request, blockEntry, remoteIp.ToString());
                    throw new AttackBlockedException("IP Address " + blockEntry.StringAddress + " matched IP denylist.  Response blocked.");
                }

                if (xForwardedIps == null)
                {
                    continue;
                }
                // Forwarded addresses are checked in list order, and the first one that matches
                // this entry is recorded.
                for (int j = 0; j < xForwardedIps.Count; ++j)
                {
                    IPAddress ipAddress = xForwardedIps[j];
                    if (IPUtil.IpAddressMatchesBlocklistEntry(ipAddress, blockEntry))
                    {
                        Logger.Debug(() => $"X-Forward IP {blockEntry.Uuid} matched denylist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={ipAddress})");
                        RecordDenylistEvent(request, blockEntry, ipAddress.ToString());
                        throw new AttackBlockedException("IP Address " + blockEntry.StringAddress + " matched IP denylist.  Response blocked.");
                    }
                }
            }
        }

        private void RecordDenylistEvent(RequestData requestData, IpBlocklistEntry blockEntry, string remoteIp)
        {
            // Every failure while logging or recording is caught and logged as a warning, so the
            // caller still throws AttackBlockedException.
            try
            {
                string eventMessage = $"IP Address {remoteIp} matched the disallowed value {blockEntry.StringAddress} in the IP denylist {blockEntry.Uuid}";
                _protectLogs.LogIPDenylistMatch(blockEntry.Uuid, eventMessage);
                ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM();
                sample.Input = new UserInputDTM
                {
                    Type = UserInputType.UNKNOWN,
                    Name = "IP Address",
                    Value = remoteIp,
                    DocumentType = UserInputDocumentType.NORMAL,
                    Time = DateTime.UtcNow,
                    ConfirmedAttack = true
                };
                sample.Timestamp = new ProtectRuleSampleTimestamp(sample.Input.Time);
                // Details carry the matched IP and the denylist Uuid, embedded as raw JSON through
                // JRaw.
                sample.Details = new JRaw(JsonUtil.SerializeObject(new IPDenylistDetailsDTM { Ip = remoteIp, Uuid = blockEntry.Uuid }));
                sample.Blocked = true;
                // Recorded against the RequestData handed in by OnRequestStart.
                _sampleRecorder.RecordSample(requestData, RuleId, sample, RuleAttackResult.BlockedOnEntry, false);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error logging IP denylist event.");
            }
        }
    }
}
