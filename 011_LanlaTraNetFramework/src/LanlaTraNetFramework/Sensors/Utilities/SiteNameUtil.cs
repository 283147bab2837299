/*
 * Produces a site name from HostingEnvironment.SiteName. When that throws or is null or empty, it
 * derives one from the current AppDomain's friendly name instead.
 */
using System;
using System.Web.Hosting;
using DalteNo.Logs;

namespace LanlaTraNetFramework.Sensors.Utilities
{
    public static class SiteNameUtil
    {
        public static string GetSiteName()
        {
            var siteName = string.Empty;

            try
            {
                siteName = HostingEnvironment.SiteName;
            }
            catch (Exception ex)
            {
                Logging.LogWarning("Initializing EventController site name - System.Web.Hosting.HostingEnvironment.get_SiteName() failed. Error: {0}", ex);
            }

            if (string.IsNullOrEmpty(siteName))
            {
                siteName = GetImprovisedSiteNameFromAppDomainName(AppDomain.CurrentDomain.FriendlyName);
            }

            return siteName;
        }

        /// <summary>
        /// Takes the text after the last slash up to the first dash: "a/Shop-1" gives startIndex 2
        /// and dash 6, so "Shop". A slash at index 0 is ignored, so "/Shop" stays "/Shop". If the
        /// first dash comes before the last slash, the whole tail is used: "x-y/Shop" gives "Shop".
        /// An empty result, such as from "a/", falls back to the full name. A null name throws.
        /// </summary>
        public static string GetImprovisedSiteNameFromAppDomainName(string appDomainName)
        {
            var siteName = string.Empty;
            var startIndex = 0;

            var lastSlashIndex = appDomainName.LastIndexOf('/');
            if (lastSlashIndex > 0)
            {
                startIndex = lastSlashIndex + 1;
            }

            var dashIndex = appDomainName.IndexOf('-');
            if (dashIndex > 0 && dashIndex > startIndex)
            {
                var length = dashIndex - startIndex;
                if (startIndex + length < appDomainName.Length)
                {
                    siteName = appDomainName.Substring(startIndex, length);
                }
            }
            else
            {
                siteName = appDomainName.Substring(startIndex);
            }

            if (string.IsNullOrEmpty(siteName))
            {
                siteName = appDomainName;
            }

            return siteName;
        }
    }
}
