/*
 * Holds the allowlist built from protect settings and tells whether a request comes from an
 * allowlisted address. Configure converts each configured filter through IPUtil and drops any that
 * fail to convert.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Product.Protect.Rules;
using NLog;

namespace LanlaTra.Product.Protect.IpAddress
{
    public class IpAllowlist
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(IpAllowlist));

        /// <summary>
        /// Starts empty, so IsAllowlisted returns false until Configure runs.
        /// </summary>
        private IpBlocklistEntry[] _allowlist = new IpBlocklistEntry[0];

        public void Configure(ProtectSettings protectSettings)
        {
            var allowlist = GetIpAllowlist(protectSettings).ToArray();
            Logger.Debug(() => $"Loaded {allowlist.Length} IP addresses into the allowlist.");
            // The whole array is built before it is assigned, so readers see either the old list
            // or the new one.
            _allowlist = allowlist;
        }

        private static IEnumerable<IpBlocklistEntry> GetIpAllowlist(ProtectSettings protectFeatures)
        {
            if (protectFeatures?.IpAllowlists == null)
            {
                yield break;
            }

            var ipAllowlist = protectFeatures.IpAllowlists;
            foreach (var ipFilter in ipAllowlist)
            {
                var blocklistEntry = IPUtil.ConvertToBlocklistEntry(ipFilter);
                if (blocklistEntry == null)
                {
                    continue;
                }

                yield return blocklistEntry;
            }
        }

        public bool IsAllowlisted(IProtectContext currentContext)
        {
            // An empty list allows nothing, whatever addresses the request carries.
            if (_allowlist.Length == 0)
            {
                return false;
            }

            var remoteIpAddress = currentContext.RemoteIpAddress;
            List<IPAddress> forwardedIpAddresses = currentContext.ForwardedIpAddresses;

            for (int i = 0; i < _allowlist.Length; i++)
            {
                IpBlocklistEntry entry = _allowlist[i];
                if (IPUtil.IpAddressMatchesBlocklistEntry(remoteIpAddress, entry))
                {
                    return true;
                }

                // A null forwarded list is skipped. A match on any forwarded address allows the
                // request just as a remote-address match does.
                if (forwardedIpAddresses != null)
                {
                    for (int j = 0; j < forwardedIpAddresses.Count; j++)
                    {
                        if (IPUtil.IpAddressMatchesBlocklistEntry(forwardedIpAddresses[j], entry))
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
