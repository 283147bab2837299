/*
 * Blocks requests whose client address matches a configured IP blocklist entry. Configure turns
 * the settings' blacklist filters into entries and records whether any exist. OnRequestStart then
 * checks each request and, on the first match, writes a protect log message and a blocked sample
 * before throwing AttackBlockedException to stop the request. Until Configure runs, or when it
 * finds no usable entries, every request passes unchecked.
 */
using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Serialization;
using LanlaTra.Model.Http;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Sensors.Loggers.Protect;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Base interface for IP blackist handlers.
    /// </summary>
    public interface IIpBlacklistHandler
    {
        void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings);
        void OnRequestStart(RequestData request);
    }

    /// <summary>
    /// Incoming Request handler that blacklists IP addrsses.
    /// </summary>
    public class IpBlacklistHandler : IIpBlacklistHandler
    {
        private const string RuleId = "ip-blacklist";
        /// <summary>
        /// Shared empty result, so a configuration with no blacklist does not allocate a new array.
        /// </summary>
        private static readonly IpBlocklistEntry[] _emptyArray = new IpBlocklistEntry[] {};

        private IpBlocklistEntry[] _ipBlacklist = null;
        /// <summary>
        /// Lets OnRequestStart return at once without touching _ipBlacklist, which is null before
        /// Configure.
        /// </summary>
        private bool _hasIpBlocks = false;

        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;

        public IpBlacklistHandler(
            IProtectSampleRecorder sampleRecorder,
            IProtectLogsManager protectLogs)
        {
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            _ipBlacklist = GetIpBlacklist(protectSettings);
            // The array is replaced wholesale on each call, so reconfiguring discards the earlier
            // entries.
            _hasIpBlocks = _ipBlacklist.Length != 0;
        }

        /// <summary>
        /// Convert the configured IP blacklists into blocklist entries for comparison
        /// </summary>
        private IpBlocklistEntry[] GetIpBlacklist(ProtectSettings protectSettings)
        {
            // A null settings object, a null list and an empty list all give the shared empty
            // array.
            if (protectSettings?.IpBlacklists == null || protectSettings.IpBlacklists.Count == 0)
            {
                return _emptyArray;
            }

            var ipBlacklist = new List<IpBlocklistEntry>();

            foreach (var filter in protectSettings.IpBlacklists)
            {
                var protectItem = IPUtil.ConvertToBlocklistEntry(filter);
                // Filters the converter cannot turn into an entry are dropped, so a list whose
                // filters all fail gives an empty array and disables blocking.
                if(protectItem != null)
                {
                    ipBlacklist.Add(protectItem);
                }
            }

            return ipBlacklist.ToArray();
        }


        public void OnRequestStart(RequestData request)
        {
            if(!_hasIpBlocks)
            {
                return;
            }

            // Even in cases where the X-Forwarded-For is present, the client will send us a connection
            // from a load-balancer in AWS or a Reverse Proxy with ip 127.0.0.1, as this is an automatic
            // part of the X-Forwarded-For  Standard.
            string remoteIp = request.ProtectContext.RemoteIp;
            string xForwardFor = request.ProtectContext.XForwardedForIp;

            // Entries are checked in configured order, and for each entry the remote address is
            // tried before the X-Forwarded-For value; with entries A then B, a forwarded address
            // matching A blocks the request before a remote address matching only B is considered.
            for (int i = 0; i < _ipBlacklist.Length; i++)
            {
                var blockEntry = _ipBlacklist[i];

                if (!string.IsNullOrEmpty(remoteIp) && IPUtil.IpAddressMatchesBlocklistEntry(remoteIp, blockEntry))
                {
                    Logging.LogDebug(() => $"Remote IP {blockEntry.Uuid} matched blacklist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={xForwardFor})");
                    RecordBlacklistEvent(request, blockEntry, remoteIp);
                    // Recording happens before the throw, and RecordBlacklistEvent catches its own
                    // errors, so a recording failure never prevents the block.
                    throw new AttackBlockedException($"IP Address {blockEntry.StringAddress} matched ip blacklist.  Response blocked.");
                }
                else if (!string.IsNullOrEmpty(xForwardFor) && IPUtil.IpAddressMatchesBlocklistEntry(xForwardFor, blockEntry))
                {
                    Logging.LogDebug(() => $"X-Forward IP {blockEntry.Uuid} matched blacklist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={xForwardFor})");
                    RecordBlacklistEvent(request, blockEntry, xForwardFor);
                    throw new AttackBlockedException($"IP Address {blockEntry.StringAddress} matched ip blacklist.  Response blocked.");
                }
            }

            return;
        }

        /// <summary>
        /// Record a BlackList sensor event 
        /// </summary>
        private void RecordBlacklistEvent(RequestData requestData, IpBlocklistEntry blockEntry, string remoteIp)
        {
            try
            {
                // The address in the message is whichever value matched, remote or forwarded.
                string message = $"IP Address {remoteIp} matched the disallowed value {blockEntry.StringAddress} in the IP Blacklist {blockEntry.Uuid}";
                _protectLogs.LogIPBlacklistMatch(blockEntry.Uuid, message);

                var sampleData = new ProtectRuleSampleDTM();

                var ipBlacklistDetails = new IPBlacklistDetailsDTM
                {
                    Ip = remoteIp,
                    Uuid = blockEntry.Uuid
                };

                // Details are wrapped as raw JSON, so the serialized object is embedded as-is
                // rather than as an escaped string.
                sampleData.Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(ipBlacklistDetails));
                sampleData.Blocked = true;

                // Set up the InputDTM used by sensorevents for IP blacklist matches
                sampleData.Input = new UserInputDTM
                {
                    Type = UserInputType.BLACKLIST_IP_ADDRESS,
                    Name = "IP Address",
                    Value = remoteIp,
                    DocumentType = UserInputDocumentType.NONE,
                    Time = DateTime.UtcNow,
                    ConfirmedAttack = true
                };

                // The sample timestamp reuses the input's UTC time, so both carry the same moment.
                sampleData.Timestamp = new ProtectRuleSampleTimestamp(sampleData.Input.Time);

                _sampleRecorder.RecordSample(requestData, RuleId, sampleData, RuleAttackResult.BLOCKED, false);
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Error logging ip blacklist event: {e}");
            }
        }
    }
}
