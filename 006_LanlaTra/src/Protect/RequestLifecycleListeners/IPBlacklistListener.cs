/*
 * Blocks requests whose remote IP or X-Forwarded-For address matches a configured IP blacklist
 * rule. Configure converts the settings' filters into IpBlocklistEntry objects through IPUtil,
 * drops those that fail to parse, and caches whether any remain. OnRequestStart walks the entries
 * in order. The first match is logged, recorded as a blocked sample and turned into an
 * AttackBlockedException that stops the request.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;
using static DalteNo.Logs.Logging;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.IpAddress;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Product.Shared.BodyParsing;
using LanlaTraNetFramework.Sensors;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
	public class IPBlacklistListener : IListenRequestLifecycle
	{
		private const string RuleId = "ip-blacklist";
		private static readonly IpBlocklistEntry[] _emptyArray = new IpBlocklistEntry[0];

		private IpBlocklistEntry[] _ipBlacklist;
		/// <summary>
		/// Stays false until Configure finds at least one valid entry, which lets OnRequestStart
		/// return before it touches the possibly null array.
		/// </summary>
		private bool _hasIpBlocks;

		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IProtectLogsManager _protectLogs;

		public IPBlacklistListener(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
		{
			_sampleRecorder = sampleRecorder;
			_protectLogs = protectLogs;
		}

		public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
		{
			_ipBlacklist = GetIpBlacklist(protectSettings);
			_hasIpBlocks = _ipBlacklist.Length > 0;
		}

		private IpBlocklistEntry[] GetIpBlacklist(ProtectSettings protectSettings)
		{
			// Unit tests can have a null protectSettings
			if (protectSettings?.IpBlacklists == null || protectSettings.IpBlacklists.Count == 0)
			{
				// The shared empty array avoids allocating when there are no rules, and Configure
				// then sets _hasIpBlocks to false.
				return _emptyArray;
			}

			var ipBlacklist = new List<IpBlocklistEntry>();

			foreach (IPFilter ipFilter in protectSettings.IpBlacklists)
			{
				// Null here means a rule with an empty value, an unparsable address or prefix, or
				// a prefix outside the family's range.
				IpBlocklistEntry blocklistEntry = IPUtil.ConvertToBlocklistEntry(ipFilter);

				if (blocklistEntry != null)
				{
					ipBlacklist.Add(blocklistEntry);
				}
			}

			return ipBlacklist.ToArray();
		}

		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings) { }

		public void OnRequestStart(RequestContext request)
		{
			if (_hasIpBlocks == false)
			{
				return;
			}

			string ipAddress = request.ProtectContext.RemoteIp;
			string xForwardFor = request.ProtectContext.XForwardedForIp;

			// Entries are checked in configuration order, so when several rules match, only the
			// first is reported. For each entry the remote IP is tried before the forwarded
			// address.
			for (int i = 0; i < _ipBlacklist.Length; i++)
			{
				IpBlocklistEntry blockEntry = _ipBlacklist[i];
				if (string.IsNullOrEmpty(ipAddress) == false && IPUtil.IpAddressMatchesBlocklistEntry(ipAddress, blockEntry))
				{
					LogDebug(() => $"Remote IP {blockEntry.Uuid} matched blacklist {blockEntry.StringAddress} (IP={ipAddress}, X-Forwarded-For={xForwardFor})");
					RecordBlacklistEvent(request, blockEntry, ipAddress);

					// The exception message carries the rule text from the entry, not the client's
					// address.
					throw new AttackBlockedException("IP Address " + blockEntry.StringAddress + " matched ip blacklist.  Response blocked.");
				}
				else if (string.IsNullOrEmpty(xForwardFor) == false && IPUtil.IpAddressMatchesBlocklistEntry(xForwardFor, blockEntry))
				{
					LogDebug(() => $"X-Forward IP {blockEntry.Uuid} matched blacklist {blockEntry.StringAddress} (IP={ipAddress}, X-Forwarded-For={xForwardFor})");
					// Here the forwarded address, not the remote IP, is recorded as the matched
					// value.
					RecordBlacklistEvent(request, blockEntry, xForwardFor);

					throw new AttackBlockedException("IP Address " + blockEntry.StringAddress + " matched ip blacklist.  Response blocked.");
				}
			}
		}

		private void RecordBlacklistEvent(RequestContext requestContext, IpBlocklistEntry blockEntry, string remoteIp)
		{
			// All reporting errors are caught and logged, so the caller still reaches its throw
			// and the request is blocked.
			try
			{
				var message = $"IP Address {remoteIp} matched the disallowed value {blockEntry.StringAddress} in the IP Blacklist {blockEntry.Uuid}";

				_protectLogs.LogIPBlacklistMatch(blockEntry.Uuid, message);

				var detail = new ProtectRuleSampleDTM();

				detail.Details = new JRaw(JsonUtil.SerializeObject(new IPBlacklistDetailsDTM()
				{
					Ip = remoteIp,
					Uuid = blockEntry.Uuid
				}));

				detail.Blocked = true;
				detail.Input = new UserInputDTM
				{
					Type = UserInputType.RemoteIP,
					Name = "IP Address",
					Value = remoteIp,
					DocumentType = UserInputDocumentType.Header,
					Time = DateTime.UtcNow,
					ConfirmedAttack = true,
				};
				detail.Timestamp = new ProtectRuleSampleTimestamp(detail.Input.Time);

				// Unlike the bot listener, this sample is recorded against the RequestContext
				// passed in from OnRequestStart.
				_sampleRecorder.RecordSample(requestContext, RuleId, detail, RuleAttackResult.Blocked);
			}
			catch (Exception e)
			{
				LogWarning("Error logging ip blacklist event: " + e);
			}
		}

		#region Unused events

		public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues) { }

		public void OnRequestEnd(RequestContext request, ResponseDefinition response) { }

		public void OnBodyInputReceived(RequestContext request, BodyParsingInput input) { }

		public void OnFileUploadResolved(RequestContext context, string fileName) { }

		#endregion Unused events
	}
}
