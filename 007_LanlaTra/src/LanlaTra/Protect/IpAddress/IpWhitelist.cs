/*
 * Turns the whitelist entries in the protect settings into an array of parsed IP entries, then
 * checks a request's addresses against that array. Configure replaces the whole array. Until
 * Configure runs, the array is empty and no request is whitelisted.
 */
using System;
using System.Collections.Generic;
using DalteNo.SensorsMessages;
using LanlaTra.Protect.Rules;
using LanlaTra.Product.Protect.IpAddress;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.Protect.IpAddress
{
    public class IpWhitelist
    {
        private IpBlocklistEntry[] _whitelist = new IpBlocklistEntry[0];

        /// <summary>
        /// Shared result for settings that are null or have no whitelist entries, so those cases
        /// allocate no new array.
        /// </summary>
        private static readonly IpBlocklistEntry[] _emptyArray = new IpBlocklistEntry[0];

        public void Configure(ProtectSettings protectSettings)
        {
            _whitelist = GetIpWhitelist(protectSettings);
        }

        /// <summary>
        /// Any filter that IPUtil.ConvertToBlocklistEntry turns into null is dropped, so settings
        /// holding only such filters give an empty array.
        /// </summary>
        static private IpBlocklistEntry[] GetIpWhitelist(ProtectSettings protectFeatures)
        {
            if (protectFeatures?.IpWhitelists == null || protectFeatures.IpWhitelists.Count == 0)
            {
                return _emptyArray;
            }

            var list = new List<IpBlocklistEntry>();

            foreach (var filter in protectFeatures.IpWhitelists)
            {
                var entry = IPUtil.ConvertToBlocklistEntry(filter);
                if (entry != null)
                {
                    list.Add(entry);
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns true at the first entry that matches either the remote IP or the X-Forwarded-For
        /// IP, and skips an address that is null or empty. Example: with an empty remote IP and a
        /// forwarded IP matching the second entry, the loop returns true on its second pass.
        /// </summary>
        public bool IsWhitelisted(ProtectContext currentContext)
        {
            var length = _whitelist.Length;

            if (length == 0)
            {
                return false;
            }

            var remoteIp = currentContext.RemoteIp;
            var xForwardFor = currentContext.XForwardedForIp;

            for (int i = 0; i < _whitelist.Length; i++)
            {
                var blockEntry = _whitelist[i];

                if (!string.IsNullOrEmpty(remoteIp) && IPUtil.IpAddressMatchesBlocklistEntry(remoteIp, blockEntry))
                {
                    return true;
                }

                if (!String.IsNullOrEmpty(xForwardFor) && IPUtil.IpAddressMatchesBlocklistEntry(xForwardFor, blockEntry))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
