/*
 * Blocks a request whose remote address, or any of its forwarded addresses, matches an entry in
 * the configured IP denylist. Configure converts the settings' IP filters into blocklist entries,
 * dropping any that convert to null, and caches whether any remain. OnRequestStart does nothing
 * until that flag is set. On the first match it records a sample and log entry, then throws
 * AttackBlockedException; recording errors are caught and logged so the block still happens.
 */
using System;
using System.Collections.Generic;
using System.Net;
using DalteNo;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Sensors.Loggers.Protect;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Class defined to enforce the behavior of IP denylisting.
    /// </summary>
    public class IpDenylistHandler : IIpDenylistHandler
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(IpDenylistHandler));
        private const string RuleId = "ip-denylist";
        /// <summary>
        /// Shared empty list, used both as the initial denylist and as the result when the settings
        /// hold no filters, so an empty denylist allocates nothing.
        /// </summary>
        private static readonly List<IpBlocklistEntry> EmptyArray = new List<IpBlocklistEntry>();
        private List<IpBlocklistEntry> _ipDenylist = EmptyArray;
        /// <summary>
        /// Cached from the denylist count so each request can return early without touching the
        /// list.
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
            _hasIpBlocks = _ipDenylist.Count > 0;
        }

        private List<IpBlocklistEntry> GetIpDenylist(ProtectSettings protectSettings)
        {
            if (protectSettings.IpDenylists == null || protectSettings.IpDenylists.Count == 0)
            {
                return EmptyArray;
            }
            var result = new List<IpBlocklistEntry>();

            foreach (IPFilter filter in protectSettings.IpDenylists)
            {
                var entry = filter.ConvertToBlocklistEntry();
                // Filters that do not convert to an entry are left out; if every one fails, the
                // result is empty and blocking stays off.
                if (entry != null)
                {
                    result.Add(entry);
                }
            }

            return result;
        }

        public void OnRequestStart(RequestData request)
        {
            if (!_hasIpBlocks)
            {
                return;
            }
            // Either address source may be missing. A null remote IP is skipped for each entry,
            // and a null forwarded list skips the inner loop.
            IPAddress remoteIp = request.ProtectContext?.RemoteIpAddress;
            var xForwardedIps = request.ProtectContext?.ForwardedIpAddresses;

            // go through all IP addresses in the denylist. If any address entry is covered by the attacker IP or x-forward-for ips, block.
            for (int i = 0; i < _ipDenylist.Count; i++)
            {
                var blockEntry = _ipDenylist[i];
                if (remoteIp != null && remoteIp.IpAddressMatchesBlocklistEntry(blockEntry))
                {
                    Logger.Debug(() => $"Remote IP {blockEntry.Uuid} matched denylist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={xForwardedIps})");
                    RecordDenylistEvent(request, blockEntry, remoteIp.ToString());
                    // Recording happens before the throw, since the exception leaves this loop at
                    // once.
                    throw new AttackBlockedException("IP Address " + blockEntry.StringAddress + " matched IP denylist.  Response blocked.");
                }
                if (xForwardedIps != null)
                {
                    for (int j = 0; j < xForwardedIps.Count; j++)
                    {
                        var xIp = xForwardedIps[j];
                        if (xIp.IpAddressMatchesBlocklistEntry(blockEntry))
                        {
                            Logger.Debug(() => $"X-Forward IP {blockEntry.Uuid} matched denylist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={xIp})");

                            RecordDenylistEvent(request, blockEntry, xIp.ToString());
                            throw new AttackBlockedException("IP Address " + blockEntry.StringAddress + " matched IP denylist.  Response blocked.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the log message and a blocked, confirmed-attack sample for the ip-denylist rule;
        /// its details hold the matching IP string and the entry's Uuid. Any exception is logged as
        /// a warning and not rethrown.
        /// </summary>
        private void RecordDenylistEvent(RequestData requestData, IpBlocklistEntry blockEntry, string remoteIp)
        {
            try
            {
                string message = "IP Address " + remoteIp + " matched the disallowed value " + blockEntry.StringAddress + " in the IP denylist " + blockEntry.Uuid;

                _protectLogs.LogIPDenylistMatch(blockEntry.Uuid, message);
                var sample = new ProtectRuleSampleDTM
                {
                    Details = new JRaw(JsonUtil.SerializeObject(
                        new IPDenylistDetailsDTM
                        {
                            Ip = remoteIp,
                            Uuid = blockEntry.Uuid
                        })),
                    Blocked = true,
                    Input = new UserInputDTM
                    {
                        Type = UserInputType.HTTP_REQUEST_REMOTEADDR,
                        Name = "IP Address",
                        Value = remoteIp,
                        DocumentType = UserInputDocumentType.HTTP_REQUEST_BODY,
                        Time = DateTime.UtcNow,
                        ConfirmedAttack = true
                    }
                };
                sample.Timestamp = new ProtectRuleSampleTimestamp(sample.Input.Time);
                // Passes the request itself, unlike the bot handler, which uses the request
                // context's current value.
                _sampleRecorder.RecordSample(requestData, RuleId, sample, RuleAttackResult.BLOCKED, false);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error logging IP denylist event.");
            }
        }
    }
}
