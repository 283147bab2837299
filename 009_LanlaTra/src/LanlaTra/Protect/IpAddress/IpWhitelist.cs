/*
 * Keeps the current allow list built from protect settings. It answers whether a request's remote
 * address or its X-Forwarded-For address matches any entry. Configure swaps in a whole new array.
 * Until it is first called, the list is empty and nothing is allowed.
 */
using System.Collections.Generic;
using DalteNo.SensorsMessages;
using LanlaTra.Protect.Rules;

namespace LanlaTra.Protect.IpAddress
{
    public class IpWhitelist
    {
        private IpBlocklistEntry[] list = new IpBlocklistEntry[0];
        /// <summary>
        /// One empty array is shared by every instance when there are no settings.
        /// </summary>
        private static readonly IpBlocklistEntry[] EmptyList = new IpBlocklistEntry[0];
        
        public void Configure(ProtectSettings protectSettings)
        {
            list = OnConfigure(protectSettings);
        }

        private static IpBlocklistEntry[] OnConfigure(ProtectSettings protectSettings)
        {
            // Null settings or an empty whitelist clear the list, so IsWhitelisted then returns
            // false.
            if (protectSettings?.IpWhitelists == null || protectSettings.IpWhitelists.Count == 0)
            {
                return EmptyList;
            }
            List<IpBlocklistEntry> ipEntriesList = new List<IpBlocklistEntry>();
            
            foreach (var whitelistedIP in protectSettings.IpWhitelists)
            {
                IpBlocklistEntry ip = IPUtil.ConvertToBlocklistEntry(whitelistedIP);
                // Entries that fail to convert, such as malformed addresses or bad prefixes, are
                // dropped without notice.
                if (ip != null)
                {
                    ipEntriesList.Add(ip);
                }
            }
            return ipEntriesList.ToArray();
        }

        public bool IsWhitelisted(ProtectContext currentContext)
        {
            // Each entry is tried against the remote address first and then against the forwarded
            // address. The first match returns true.
            for (int i = 0; i < list.Length; i++)
            {
                string remoteIp = currentContext.RemoteIp;
                if (!string.IsNullOrEmpty(remoteIp) && IPUtil.IpAddressMatchesBlocklistEntry(remoteIp, list[i]))
                {
                    return true;
                }
                string forwardedIp = currentContext.XForwardedForIp;
                if (!string.IsNullOrEmpty(forwardedIp) && IPUtil.IpAddressMatchesBlocklistEntry(forwardedIp, list[i]))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
