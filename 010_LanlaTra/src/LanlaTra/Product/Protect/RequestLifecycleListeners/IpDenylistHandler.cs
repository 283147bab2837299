/*
 * Blocks requests whose client address matches a configured IP denylist. Configure turns the
 * settings' filters into blocklist entries and caches whether any exist. OnRequestStart then
 * checks each entry in list order, first against the remote address and then against every
 * forwarded address. On the first match it records the event and throws AttackBlockedException to
 * stop the request. RecordDenylistEvent writes a protect log entry and a rule sample, and catches
 * its own errors so the block still happens. Until Configure has produced at least one entry,
 * OnRequestStart returns at once.
 */
using DalteNo.TeamServerMessages;
using System;
using System.Collections.Generic;
using System.Net;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.IpAddress;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.Rules;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// A request lifecycle listener for IP denylist protection
    /// </summary>
    public class IpDenylistHandler : IIpDenylistHandler
    {
        private const string RuleId = "ip-denylist";

        private static readonly ILogger Logger = NLogManager.CreateLogger("IpDenylistHandler");

        /// <summary>
        /// Shared empty list returned when the settings hold no denylists; this class only reads
        /// it, so one instance serves every handler.
        /// </summary>
        private static readonly List<IpBlocklistEntry> EmptyArray = new List<IpBlocklistEntry>();

        /// <summary>
        /// Set by Configure so OnRequestStart can return without touching the list; it stays false
        /// until Configure finds at least one entry.
        /// </summary>
        private bool _hasIpBlocks;
        private List<IpBlocklistEntry> _ipDenylist = EmptyArray;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;

        public IpDenylistHandler(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
        }

        /// <summary>
        /// Each call replaces the whole denylist and recomputes the flag; appSettings is not used
        /// here.
        /// </summary>
        public void Configure(ProtectSettings protectSettings, DalteNo.TeamServerMessages.AppCreate.AppProtectSettings appSettings)
        {
            _ipDenylist = GetIpDenylist(protectSettings);
            _hasIpBlocks = _ipDenylist.Count > 0;
        }

        /// <summary>
        /// Filters are converted in order, and any filter for which IPUtil.ConvertToBlocklistEntry
        /// returns null is dropped. Three filters with one unconvertible yield a two-entry list; if
        /// none convert, the list is empty and nothing is blocked.
        /// </summary>
        private List<IpBlocklistEntry> GetIpDenylist(ProtectSettings protectSettings)
        {
            if (protectSettings.IpDenylists == null || protectSettings.IpDenylists.Count == 0)
            {
                return EmptyArray;
            }

            List<IpBlocklistEntry> denylists = new List<IpBlocklistEntry>();
            foreach (DalteNo.TeamServerMessages.Protect.IPFilter ipFilter in protectSettings.IpDenylists)
            {
                IpBlocklistEntry entry = IPUtil.ConvertToBlocklistEntry(ipFilter);
                if (entry != null)
                {
                    denylists.Add(entry);
                }
            }

            return denylists;
        }

        public void OnRequestStart(ProtectInfo protectInfo)
        {
            // skip scans
            if (!_hasIpBlocks)
            {
                return;
            }

            RequestData requestData = protectInfo.RequestData;
            IProtectContext protectContext = protectInfo.ProtectContext;

            // A missing context leaves both addresses null, so no entry can match and the request
            // passes.
            IPAddress remoteIp = protectContext?.RemoteIpAddress;
            List<IPAddress> xForwardedIps = protectContext?.ForwardedIpAddresses;

            // Entries form the outer loop. With entries A and B, a forwarded address matching A
            // blocks the request before the remote address is ever compared with B.
            for (int i = 0; i < _ipDenylist.Count; ++i)
            {
                IpBlocklistEntry blockEntry = _ipDenylist[i];

                // try the remote IP address
                if (remoteIp != null && IPUtil.IpAddressMatchesBlocklistEntry(remoteIp, blockEntry))
                {
                    Logger.Debug(() => $"Remote IP {blockEntry.Uuid} matched denylist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={xForwardedIps})");
                    // Recording happens before the throw, so the match is logged and sampled even
                    // though the request is then aborted.
                    RecordDenylistEvent(protectInfo, blockEntry, remoteIp.ToString());
                    throw new AttackBlockedException($"IP Address {blockEntry.StringAddress} matched IP denylist.  Response blocked.");
                }

                if (xForwardedIps != null)
                {
                    for (int n = 0; n < xForwardedIps.Count; ++n)
                    {
                        IPAddress ipAddress = xForwardedIps[n];
                        if (IPUtil.IpAddressMatchesBlocklistEntry(ipAddress, blockEntry))
                        {
                            Logger.Debug(() => $"X-Forward IP {blockEntry.Uuid} matched denylist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={ipAddress})");
                            RecordDenylistEvent(protectInfo, blockEntry, ipAddress.ToString());
                            throw new AttackBlockedException($"IP Address {blockEntry.StringAddress} matched IP denylist.  Response blocked.");
                        }
                    }
                }
            }
        }

        private void RecordDenylistEvent(ProtectInfo protectInfo, IpBlocklistEntry blockEntry, string remoteIp)
        {
            try
            {
                string message = $"IP Address {remoteIp} matched the disallowed value {blockEntry.StringAddress} in the IP denylist {blockEntry.Uuid}";
                _protectLogs.LogIPDenylistMatch(blockEntry.Uuid, message, protectInfo);

                ProtectRuleSampleDTM sampleDTM = new ProtectRuleSampleDTM();

                sampleDTM.Input = new UserInputDTM()
                {
                    Type = UserInputType.UNKNOWN,
                    Name = "IP Address",
                    Value = remoteIp,
                    DocumentType = UserInputDocumentType.NORMAL,
                    Time = DateTime.UtcNow,
                    ConfirmedAttack = true
                };

                // JRaw embeds the already serialized details JSON as is rather than as an escaped
                // string.
                sampleDTM.Details = new JRaw(DalteNo.Serialization.JsonUtil.SerializeObject(
                    new IPDenylistDetailsDTM()
                    {
                        Ip = remoteIp,
                        Uuid = blockEntry.Uuid
                    })
                );

                // The timestamp reuses the input's time, so both fields carry the same instant.
                sampleDTM.Timestamp = new ProtectRuleSampleTimestamp(sampleDTM.Input.Time);

                sampleDTM.Blocked = true;

                _sampleRecorder.RecordSample(protectInfo, RuleId, sampleDTM, RuleAttackResult.BlockedOnEntry, false);
            }
            catch (Exception exception)
            {
                // Any failure in logging or sampling is only written as a warning. The caller
                // throws after this returns, so a recording problem does not stop the block.
                Logger.Warn(exception, "Error logging IP denylist event.");
            }
        }
    }
}
