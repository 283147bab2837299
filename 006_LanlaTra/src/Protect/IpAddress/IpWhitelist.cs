/*
 * Keeps the configured IP allow list and reports whether a request's remote address or forwarded
 * address falls within it. Configure rebuilds the array from settings, dropping rules that fail
 * conversion, and IsWhitelisted scans it entry by entry.
 */
using System.Collections.Generic;
using DalteNo.SensorsMessages;
using LanlaTra.Protect.Rules;

namespace LanlaTra.Protect.IpAddress
{
	public class IpWhitelist
	{
		/// <summary>
		/// Starts empty, so IsWhitelisted returns false before Configure has run.
		/// </summary>
		private IpBlocklistEntry[] _whitelist = new IpBlocklistEntry[0];
		private static readonly IpBlocklistEntry[] _emptyArray = new IpBlocklistEntry[0];

		public void Configure(ProtectSettings protectSettings)
		{
			_whitelist = GetIpWhitelist(protectSettings);
		}

		private static IpBlocklistEntry[] GetIpWhitelist(ProtectSettings protectFeatures)
		{
			if (protectFeatures?.IpWhitelists == null || protectFeatures.IpWhitelists.Count == 0)
			{
				return _emptyArray;
			}

			var ipWhitelist = new List<IpBlocklistEntry>();

			foreach (var ipFilter in protectFeatures.IpWhitelists)
			{
				var whitelistEntry = IPUtil.ConvertToBlocklistEntry(ipFilter);

				if (whitelistEntry != null)
				{
					ipWhitelist.Add(whitelistEntry);
				}
			}

			return ipWhitelist.ToArray();
		}

		public bool IsWhitelisted(ProtectContext currentContext)
		{
			if (_whitelist.Length == 0)
			{
				return false;
			}

			string ipAddress = currentContext.RemoteIp;
			string xForwardFor = currentContext.XForwardedForIp;

			for (int i = 0; i < _whitelist.Length; i++)
			{
				var whitelistEntry = _whitelist[i];
				// Either the remote IP or the X-Forwarded-For value matching any one entry is
				// enough. Empty values are skipped rather than parsed.
				if (string.IsNullOrEmpty(ipAddress) == false && IPUtil.IpAddressMatchesBlocklistEntry(ipAddress, whitelistEntry))
				{
					return true;
				}

				if (string.IsNullOrEmpty(xForwardFor) == false && IPUtil.IpAddressMatchesBlocklistEntry(xForwardFor, whitelistEntry))
				{
					return true;
				}
			}

			return false;
		}
	}
}
