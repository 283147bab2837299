using System;
using System.Collections.Generic;
using System.Net;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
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
    /// This handler component detects and/or prevents requests from denylisted IP addresses.
    /// </summary>
    public class IpDenylistHandler : IIpDenylistHandler
    {
        /// <summary>
        /// Normalize null IP denylist to an empty array because we almost always need a list but we connect to
        /// rule settings probably more often than we have a denylist.
        /// </summary>
        private static readonly List<IpBlocklistEntry> EmptyArray = new List<IpBlocklistEntry>();

        private static readonly ILogger Logger = NLogManager.CreateLogger("IpDenylistHandler");

        /// <summary>
        /// Rule name as used in TeamServer.
        /// </summary>
        private const string RuleId = "ip-denylist";

        private bool _hasIpBlocks;

        private List<IpBlocklistEntry> _ipDenylist = EmptyArray;

        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;

        public IpDenylistHandler(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
        }


        public void Configure(
            ProtectSettings protectSettings,
            AppProtectSettings appSettings)
        {
            // Blocking denylists apply to the entire server.
            _ipDenylist = GetIpDenylist(protectSettings);
            // A denylist whose entries all fail conversion yields an empty list, so the handler
            // turns off just as it does for a missing list.
            _hasIpBlocks = _ipDenylist.Count > 0;
        }

        private List<IpBlocklistEntry> GetIpDenylist(ProtectSettings protectSettings)
        {
            if (protectSettings.IpDenylists == null || protectSettings.IpDenylists.Count == 0)
            {
                // Returns the shared static empty list rather than a new one; callers only read
                // it.
                return EmptyArray;
            }

            var converted = new List<IpBlocklistEntry>();
            foreach (var list in protectSettings.IpDenylists)
            {
                var entryOrProblem = IPUtil.ConvertToBlocklistEntry(list);
                // Entries the conversion does not return as an IpBlocklistEntry are dropped
                // silently, so one malformed entry never blocks loading the rest.
                if (!(entryOrProblem is IpBlocklistEntry entry))
                {
                    continue;
                }
                converted.Add(entry);
            }

            return converted;
        }

        /// <inheritdoc/>
        public void OnRequestStart(RequestData request)
        {
            if (!_hasIpBlocks)
            {
                return;
            }

            // Get remote IP address (the connecting client) from the HTTP context.
            IPAddress remoteIp = request.ProtectContext?.RemoteIpAddress;
            List<IPAddress> xForwardedIps = request.ProtectContext?.ForwardedIpAddresses;

            // After resolving the remote IP and XFF IP(s), compare them with server's in-memory IP denylist to find a
            // match.
            for (int index = 0; index < _ipDenylist.Count; index++)
            {
                var blockEntry = _ipDenylist[index];
                // For each entry the connecting address is checked before the forwarded ones, so
                // when both match, the remote IP is the value recorded.
                if (remoteIp != null && IPUtil.IpAddressMatchesBlocklistEntry(remoteIp, blockEntry))
                {
                    Logger.Debug(() =>
                                     $"Remote IP {blockEntry.Uuid} matched denylist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={xForwardedIps})");
                    RecordDenylistEvent(request, blockEntry, remoteIp.ToString());
                    throw new AttackBlockedException(
                        $"IP Address {blockEntry.StringAddress} matched IP denylist.  Response blocked.");
                }

                // Check X-Forwarded-For list. (Client-provided header = untrusted input.)
                if (xForwardedIps is null)
                {
                    // No XFF List
                    continue;
                }

                // Every forwarded address is checked, not only the first, so a denylisted address
                // anywhere in the chain blocks the request.
                for (int addrIndex = 0; addrIndex < xForwardedIps.Count; addrIndex++)
                {
                    // For each candidate IP address, compare to the current denylist entry
                    IPAddress ipAddress = xForwardedIps[addrIndex];

                    if (IPUtil.IpAddressMatchesBlocklistEntry(ipAddress, blockEntry))
                    {
                        Logger.Debug(() =>
                                         $"X-Forward IP {blockEntry.Uuid} matched denylist {blockEntry.StringAddress} (IP={remoteIp}, X-Forwarded-For={ipAddress})");

                        // The sample records the forwarded address that matched, not the
                        // connecting one.
                        RecordDenylistEvent(request, blockEntry, ipAddress.ToString());
                        throw new AttackBlockedException(
                            $"IP Address {blockEntry.StringAddress} matched IP denylist.  Response blocked.");
                    }
                }
            }
        }

        /// <summary>
        /// Report the denylist match to the RuleSampleDM so that it is sent to TeamServer as an event.
        /// </summary>
        /// <param name="requestData">current request</param>
        /// <param name="blockEntry">configured block list entry that matched</param>
        /// <param name="remoteIp">candidate IP address that matched (remote or X-Forwarded-For)</param>
        private void RecordDenylistEvent(RequestData requestData, IpBlocklistEntry blockEntry, string remoteIp)
        {
            // Recording failures are caught here so the caller still reaches its throw and the
            // request is blocked whether or not the event was recorded.
            try
            {
                string reason = $"IP Address {remoteIp} matched the disallowed value {blockEntry.StringAddress}" +
                                $" in the IP denylist {blockEntry.Uuid}";
                // The protect log is written before the sample is built, so it can hold an entry
                // even when recording the sample later fails.
                _protectLogs.LogIPDenylistMatch(blockEntry.Uuid, reason);
                var sample = new ProtectRuleSampleDTM();

                // The address is not a header or parameter, so the input is typed UNKNOWN and
                // given a fixed name.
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

                sample.Details = new JRaw(JsonUtil.SerializeObject(new IPDenylistDetailsDTM()
                                                                   {
                                                                       Ip = remoteIp,
                                                                       Uuid = blockEntry.Uuid,
                                                                   }));
                sample.Blocked = true;

                _sampleRecorder.RecordSample(requestData, RuleId, sample, RuleAttackResult.BlockedOnEntry);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Error logging IP denylist event.");
            }
        }
    }
}
