using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Protect.Rules;
using NLog;

namespace LanlaTra.Protect.IpAddress
{
    /// <summary>
    /// An IP address allowlist.
    /// </summary>
    /// <remarks>This class is thread-safe. Any updates to the allowlist are atomic when using <see cref="Configure"/>.</remarks>
    public class IpAllowlist
    {
        private IpBlocklistEntry[] _allowlist = new IpBlocklistEntry[0];
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(IpAllowlist));

        /// <summary>
        /// Reconfigures the IP allowlist by replacing the current set of allowlisted IP addresses with <paramref name="protectSettings"/>.
        /// </summary>
        /// <param name="protectSettings"></param>
        public void Configure(ProtectSettings protectSettings)
        {
            // atomic update by swapping the reference
            var allowlist = GetIpAllowlist(protectSettings).ToArray();
            Logger.Debug(() => $"Loaded {allowlist.Length} IP addresses into the allowlist.");
            _allowlist = allowlist;
        }
        
        private static IEnumerable<IpBlocklistEntry> GetIpAllowlist(ProtectSettings protectFeatures)
        {
            if (protectFeatures?.IpAllowlists == null)
            {
                yield break;
            }

            foreach (var ipFilter in protectFeatures.IpAllowlists)
            {
                var entry = IPUtil.ConvertToBlocklistEntry(ipFilter);
                if (entry != null)
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Determines if the client's IP address is allowlisted.
        /// </summary>
        public bool IsAllowlisted(ProtectContext currentContext)
        {
            if (_allowlist.Length == 0)
            {
                return false;
            }

            var ipAddress = currentContext.RemoteIpAddress;
            var forwardedIpAddresses = currentContext.ForwardedIpAddresses;

            for (var i = 0; i < _allowlist.Length; i++)
            {
                var blocklistEntry = _allowlist[i];
                if (IPUtil.IpAddressMatchesBlocklistEntry(ipAddress, blocklistEntry))
                {
                    return true;
                }

                if (forwardedIpAddresses != null)
                {
                    for (var j = 0; j < forwardedIpAddresses.Count; j++)
                    {
                        if (IPUtil.IpAddressMatchesBlocklistEntry(forwardedIpAddresses[j], blocklistEntry))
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
