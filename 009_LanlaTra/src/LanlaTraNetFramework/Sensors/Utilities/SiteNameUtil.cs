/*
 * Finds the current site name from the hosting environment. When that is empty or throws, it
 * derives the name from the AppDomain's friendly name.
 */
using System;
using System.Web;
using System.Web.Hosting;
using DalteNo.Logs;

namespace LanlaTraNetFramework.Sensors.Utilities
{
    public static class SiteNameUtil
    {
        public static string GetSiteName()
        {
            string siteName = string.Empty;
            // A failing SiteName getter is logged and treated like an empty name, so the fallback
            // runs.
            try
            {
                siteName = HostingEnvironment.SiteName;
            }
            catch (Exception ex)
            {
                Logging.LogWarning("Initializing EventController site name - System.Web.Hosting.HostingEnvironment.get_SiteName() failed. Error: {0}", ex);
            }
            if (string.IsNullOrEmpty(siteName))
                siteName = GetImprovisedSiteNameFromAppDomainName(AppDomain.CurrentDomain.FriendlyName);

            return siteName;
        }

        /// <summary>
        /// The name is cut between the last '/' and the first '-' after it. For example,
        /// "MySite-1-123" gives "MySite" and "a-b/c" gives "c". A '/' at index 0 is ignored, and if
        /// the cut is empty, as for "abc/", the whole input is returned.
        /// </summary>
        public static string GetImprovisedSiteNameFromAppDomainName(string appDomainName)
        {
            var siteName = string.Empty;
            var siteNameStartIndex = 0;
            var lastIndex = appDomainName.LastIndexOf('/');
            if (lastIndex > 0)
            {
                siteNameStartIndex = lastIndex + 1;
            }

            var separatorIndex = appDomainName.IndexOf('-');
            if (separatorIndex > 0 && separatorIndex > siteNameStartIndex)
            {
                var length = separatorIndex - siteNameStartIndex;
                if (siteNameStartIndex + length < appDomainName.Length)
                    siteName = appDomainName.Substring(siteNameStartIndex, length);
            }
            else
            {
                siteName = appDomainName.Substring(siteNameStartIndex);
            }

            if (string.IsNullOrEmpty(siteName))
            {
                siteName = appDomainName;
            }

            return siteName;
        }
    }
}
