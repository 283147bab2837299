using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Product.Protect.Rules;
using NLog;
namespace LanlaTra.Product.Protect.IpAddress
{
    /// <summary>
    /// This is the data structure used for performing IP address allowlisting logic for the Protect Firewall Rules feature.
    /// Currently, this uses a simple array, but if performance issues arise, a <see href="https://en.wikipedia.org/wiki/Radix_tree">radix tree</see>
    /// might be a better choice.
    /// </summary>
    public class IpAllowlist
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(IpAllowlist));

        private IpBlocklistEntry[] _allowlist = new IpBlocklistEntry[0];

        /// <summary>
        /// Convert the allowlist from protect rules to normalized <see cref="IpBlocklistEntry"/> objects.
        /// </summary>
        /// <param name="protectSettings"></param>
        public void Configure(ProtectSettings protectSettings)
        {
            var allowlist = GetIpAllowlist(protectSettings).ToArray();

            Logger.Debug(() => $"Loaded {allowlist.Length} IP addresses into the allowlist.");
            _allowlist = allowlist;
        }

        private static IEnumerable<IpBlocklistEntry> GetIpAllowlist(ProtectSettings protectFeatures)
        {
            if (protectFeatures == null || protectFeatures.IpAllowlists == null)
            {
                yield break;
            }

            foreach (var ipFilter in protectFeatures.IpAllowlists)
            {
                var ipAllowlistEntry = IPUtil.ConvertToBlocklistEntry(ipFilter);

                if (ipAllowlistEntry != null)
                {
                    yield return ipAllowlistEntry;
                }
            }
        }

        public bool IsAllowlisted(IProtectContext currentContext)
        {
            int numAllowlistEntries = _allowlist.Length; // store local in case it gets dynamically changed in-between

            if (numAllowlistEntries <= 0)
            {
                return false;
            }

            IPAddress remoteIpAddress = currentContext.RemoteIpAddress;
            List<IPAddress> forwardedIpAddresses = currentContext.ForwardedIpAddresses;

            for (int i = 0; i < numAllowlistEntries; i++)
            {
                IpBlocklistEntry ipBlocklistEntry = _allowlist[i];

                if (IPUtil.IpAddressMatchesBlocklistEntry(remoteIpAddress, ipBlocklistEntry))
                {
                    return true;
                }

                if (forwardedIpAddresses != null)
                {
                    for (int j = 0; j < forwardedIpAddresses.Count; j++)
                    {
                        if (IPUtil.IpAddressMatchesBlocklistEntry(forwardedIpAddresses[j], ipBlocklistEntry))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
