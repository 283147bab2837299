/*
 * Blocks a request at its start when the client address or the X-Forwarded-For address matches an
 * entry of an IP blocklist. OnRequestStart walks the entries in array order and records the match
 * through RecordBlacklistEvent. It then throws AttackBlockedException to stop the request. The
 * other lifecycle callbacks do nothing. The blocklist and a flag saying whether it has entries are
 * set once in the constructor and are only read afterwards.
 */
using System;
using System.Collections.Generic;

using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Sensors.Loggers.Protect;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Plugins.Rasp.RequestLifecycleListeners
{
    public class IPBlacklistListener : IListenRequestLifecycle
    {
        // ReSharper disable once InconsistentNaming
        public const string ruleId = "ip-blacklist";

        private IpBlocklistEntry[] _ipBlacklist;
        private bool _hasIpBlocks;
        private readonly IProtectLogsManager _protectLogs;

        public IPBlacklistListener(
            IpBlocklistEntry[] ipBlacklist,
            IProtectLogsManager protectLogs)
        {
            _ipBlacklist = ipBlacklist;
            // Computed once, so OnRequestStart can return at once for a null or empty list without
            // reading the request context.
            _hasIpBlocks = ipBlacklist != null && ipBlacklist.Length > 0;
            _protectLogs = protectLogs;
        }

        public void OnRequestStart(Sensors.RequestContext request)
        {
            if (!_hasIpBlocks)
                return;

            string remoteIp = request.DefendContext.RemoteIp;
            string xForwardFor = request.DefendContext.XForwardedForIp;

            // For each entry the direct remote address is tested before the forwarded one. The
            // first entry that matches either address decides which address and entry are
            // reported, and no later entry is checked after the throw.
            for (int i = 0; i < _ipBlacklist.Length; i++)
            {
                IpBlocklistEntry blockEntry = _ipBlacklist[i];
                // A missing or empty address is skipped rather than passed to the matcher.
                if (!string.IsNullOrEmpty(remoteIp) && IPUtil.IpAddressMatchesBlocklistEntry(remoteIp, blockEntry))
                {
                    Logging.Log(LoggingLevel.Debug, () => "Remote IP " + blockEntry.Uuid + " matched blacklist " + blockEntry.StringAddress + " (IP=" + remoteIp + ", X-Forwarded-For=" + xForwardFor + ")");
                    // The event is recorded before the throw, because the throw ends both the loop
                    // and the method.
                    RecordBlacklistEvent(blockEntry, remoteIp);
                    throw new AttackBlockedException("IP Address " + blockEntry.StringAddress + " matched ip blacklist.  Response blocked.");
                }
                if (!String.IsNullOrEmpty(xForwardFor) && IPUtil.IpAddressMatchesBlocklistEntry(xForwardFor, blockEntry))
                {
                    Logging.Log(LoggingLevel.Debug, () => "X-Forward IP " + blockEntry.Uuid + " matched blacklist " + blockEntry.StringAddress + " (IP=" + remoteIp + ", X-Forwarded-For=" + xForwardFor + ")");
                    // Here the forwarded address, not the remote one, is reported as the offending
                    // value.
                    RecordBlacklistEvent(blockEntry, xForwardFor);
                    throw new AttackBlockedException("IP Address " + blockEntry.StringAddress + " matched ip blacklist.  Response blocked.");
                }
            }
        }

        /// <summary>
        /// Writes a protect-log entry and records a sample as BlockedOnEntry. Any exception is
        /// logged as a warning and swallowed, so a logging failure cannot keep the caller from
        /// throwing its block exception.
        /// </summary>
        private void RecordBlacklistEvent(IpBlocklistEntry blockEntry, String remoteIp)
        {
            try
            {
                //Log cef for entry
                string logMessage = "IP Address " + remoteIp + " matched the disallowed value " + blockEntry.StringAddress + " in the IP Blacklist " + blockEntry.Uuid;
                _protectLogs.LogIPBlacklistMatch(blockEntry.Uuid, logMessage);

                var sample = new RaspRuleSampleDTM();
                // The details are serialized to JSON text and wrapped in JRaw, so the string is
                // embedded as raw JSON instead of being escaped again.
                sample.Details = new JRaw(JsonUtil.SerializeObject(new IPBlacklistDetailsDTM
                {
                    Ip = remoteIp,
                    Uuid = blockEntry.Uuid
                }));
                sample.Blocked = true;

                sample.Input = new UserInputDTM
                {
                    Type = UserInputType.IPAddress,
                    Name = "IP Address",
                    Value = remoteIp,
                    DocumentType = UserInputDocumentType.NotValid,
                    Time = DateTime.UtcNow,
                    ConfirmedAttack = true
                };
                // The timestamp reuses the input's Time, so both report the same instant.
                sample.Timestamp = new RaspRuleSampleTimestamp(sample.Input.Time);

                // logToCef is false because the protect-log entry was already written above. The
                // recorder fills in the request and stack and sets Blocked from the result.
                RaspManager.Instance.SampleRecorder.RecordSample(ruleId, sample, RuleAttackResult.BlockedOnEntry, logToCef: false);
            }
            catch (Exception e)
            {
                Logging.LogWarning("Error logging ip blacklist event: " + e);
            }
        }

        public void OnParameterResolved(Sensors.RequestContext request, string parameterName, IList<string> parameterValues)
        {
        }

        public void OnRequestEnd(Sensors.RequestContext request, DalteNo.SensorsMessages.ResponseDefinition response)
        {
        }

        public void OnBodyInputReceived(Sensors.RequestContext request, Sensors.BodyParsing.BodyParsingInput input)
        {
        }

        public void OnFileUploadResolved(Sensors.RequestContext context, string fileName)
        {
        }
    }
}
