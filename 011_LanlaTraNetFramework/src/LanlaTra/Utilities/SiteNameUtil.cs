using System;
using System.Web.Hosting;
using DalteNo.Utilities;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Collections of utility methods for retrieving the website name that the agent is running under.
    /// </summary>
    public static class SiteNameUtil
    {
        /// <summary>
        /// Attempts to retrieve the Site Name via <see cref="System.Web.Hosting.HostingEnvironment.SiteName"/>
        /// or <see cref="GetImprovisedSiteNameFromAppDomainName(string)"/>.
        /// </summary>
        /// <returns>The Site Name in IIS or an improvised Site Name if not available.</returns>
        public static string GetSiteName()
        {
            // Falls back to the AppDomain name when SiteName is empty or throws.
            string siteName = string.Empty;

            try
            {
                siteName = HostingEnvironment.SiteName;
            }
            catch (Exception ex)
            {
                Logging.LogWarning("Initializing EventController site name - System.Web.Hosting.HostingEnvironment.get_SiteName() failed. Error: {0}", ex);
            }


            // Second attempt to get the site name
            if (string.IsNullOrEmpty(siteName))
            {
                var friendlySiteName = AppDomain.CurrentDomain.FriendlyName;
                siteName = GetImprovisedSiteNameFromAppDomainName(friendlySiteName);
            }

            return siteName;
        }

        /// <summary>
        /// Attempts to parse the Site Name from the AppDomain name.  Typically the Appdomain name starts with the the Application Virtual Path which follows
        /// the pattern "/VirtualPath-GUID".  The objective of this function is to split out the Virtual Path which is used has the Site Name.
        /// </summary>
        /// <param name="appDomainName">The AppDomain name.</param>
        /// <returns>A parsed Virtual Path from the Appdomain, friendlyname, name to be used as an improvised version IIS SiteName.  If the parsing fails
        /// the appdomain will be used as the site name.</returns>
        public static string GetImprovisedSiteNameFromAppDomainName(string appDomainName)
        {
            // Text after the last '/' and before the first '-' is used, e.g. "/App/Site-abc" gives
            // "Site". A '/' only at index 0 is kept, so "/Site-abc" gives "/Site".
            string siteName = string.Empty;
            int slashIndex = 0;
            // Set the slash index to 0 if the name was store in the top level directory.
            var lastSlashIndex = appDomainName.LastIndexOf('/');
            if (lastSlashIndex > 0)
            {
                slashIndex = lastSlashIndex + 1;
            }

            var guidIndex = appDomainName.IndexOf('-');
            // If the first '-' comes before the last '/', everything after that slash is used,
            // e.g. "a-b/site" gives "site".
            if (guidIndex > 0 && guidIndex > slashIndex)
            {
                var length = guidIndex - slashIndex;
                if (slashIndex + length < appDomainName.Length)
                {
                    siteName = appDomainName.Substring(slashIndex, length);
                }
            }
            else
            {
                siteName = appDomainName.Substring(slashIndex);
            }

            // An empty result falls back to the whole AppDomain name.
            if (string.IsNullOrEmpty(siteName))
            {
                siteName = appDomainName;
            }

            return siteName;
        }
    }
}
