/*
 * Describes an Azure App Service host to the rest of the agent. AzureAppServiceServerInfo reports
 * a fixed server type and path, plus a display name chosen once in the constructor.
 * AzureAppServiceSupplementalData's sibling, AzureServerSupplementalData, builds a
 * ServerSupplementalData record of runtime, operating system and processor details. Both read
 * through the IEnvironment wrapper and the Config passed in, so their inputs can be substituted.
 * The name comes from config first, then from parsing the Azure owner and region variables, and
 * last from the machine name.
 */
namespace ZalriDex
{
    using System;

    using DalteNo.CommonConfig;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;

    using DalteNo.Wrappers;
    using DalteNo.TeamServerMessages.ServerSupplementalData;

    public class AzureAppServiceServerInfo : IRequestServerInfo
    {
        public AzureAppServiceServerInfo(Config config, IEnvironment environment)
        {
            // The name is resolved only here; later changes to config or environment variables are
            // not picked up.
            this.SetServerName(config, environment);
        }

        #region IRequestServerInfo Members

        public string ServerType { get { return "azurepaas"; } }

        public string ServerPath { get { return "Azure Web App"; } }

        public string ServerName { get; private set; }

        public DateTime ServerActivityLastUpdate { get; set; }

        public ServerFeatureConfig FeatureConfig { get; set; }

        /// <summary>
        /// Starts at zero and changes only through IncrementConfigVersion.
        /// </summary>
        public int ConfigVersion { get; private set; }

        public void IncrementConfigVersion()
        {
            this.ConfigVersion++;
        }

        #endregion IRequestServerInfo Members

        #region Private Methods

        private void SetServerName(Config config, IEnvironment environment)
        {
            // If the user has set a server name in the config file then use that first
            var configServerName = config.GetStringValue("server.name");

            // A configured name equal to the machine name counts as unset, so the Azure variables
            // still get a chance to give a more descriptive name.
            if (!string.IsNullOrEmpty(configServerName) && configServerName != environment.MachineName)
            {
                this.ServerName = configServerName;
                return;
            }

            // Parse the azure environment variables to set the server name.  The website
            // owner comes in as the name of the subscription followed by a "+" and then the
            // owners hex number.  If the resource group name is not set, then extract the
            // resource group name from the website owner, and then also the region name
            var websiteOwnerName = environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            var regionName = environment.GetEnvironmentVariable("REGION_NAME");

            try
            {
                if (!string.IsNullOrEmpty(websiteOwnerName))
                {
                    // An owner with no "+" or more than one yields a split length other than 2 and
                    // falls through to the machine name.
                    var splits = websiteOwnerName.Split('+');

                    if (splits.Length == 2)
                    {
                        // Worked example: "sub+mygroup-EastUSwebspace" gives splits[1]
                        // "mygroup-EastUSwebspace", and removing every "webspace" leaves
                        // "mygroup-EastUS".
                        websiteOwnerName = splits[1].Replace("webspace", string.Empty);
                        var i = websiteOwnerName.IndexOf("-");
                        // Needs at least two characters before the first dash; a dash at index 0
                        // or 1, or no dash (-1), falls through.
                        if (i > 1)
                        {
                            var resourceGroupName = websiteOwnerName.Substring(0, i);
                            if (string.IsNullOrEmpty(regionName))
                            {
                                // Continuing the example, i is 7, so the group is "mygroup" and,
                                // when REGION_NAME is empty, the region is "EastUS"; the name
                                // becomes "mygroup - EastUS".
                                regionName = websiteOwnerName.Substring(i + 1);
                            }

                            this.ServerName = $"{resourceGroupName} - {regionName}";
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // For some reason this failed.  Possibly due to a change in the website
                // owner format that we are not parsing.  Fall back to the environment's
                // machine name
                this.ServerName = environment.MachineName;
            }

            // Reached whenever no branch above returned, including after the catch.
            this.ServerName = environment.MachineName;
        }

        #endregion Private Methods
    }

    public static class AzureServerSupplementalData
    {
        public static ServerSupplementalData Create(IEnvironment environment)
        {
            var retVal = new ServerSupplementalData();

            retVal.ContainerName = "Azure App Service";

            // Runtime version comes from the environment wrapper, not from the operating system.
            retVal.DotNetVersion = environment.Version.ToString();

            retVal.OSName = GetOsName(environment);

            retVal.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // Logical processor count repeats the NUMBER_OF_PROCESSORS value; no separate count is
            // read.
            retVal.CustomProperties["host.numlogicalprocessors"] = retVal.CustomProperties["host.numcores"];
            retVal.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return retVal;
        }

        private static string GetOsName(IEnvironment environment)
        {
            var osName = "";
            // Every platform other than Unix and MacOSX is labelled Windows.
            switch (environment.OsVersion.Platform)
            {
                case PlatformID.Unix:
                    osName = "Azure Unix";
                    break;

                case PlatformID.MacOSX:
                    osName = "Azure Mac OS X";
                    break;

                default:
                    osName = "Azure Windows";
                    break;
            }

            var version = environment.OsVersion.Version.ToString();
            if (! string.IsNullOrEmpty(version))
            {
                osName += " " + version;
            }

            // Uses the static System.Environment rather than the wrapper, so this part cannot be
            // substituted.
            var arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            osName += " [" + arch + "]";

            var skuName = environment.GetEnvironmentVariable("WEBSITE_SKU");
            var computeName = environment.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");

            // Both SKU and compute mode must be present; if either is empty, nothing is appended.
            if (!string.IsNullOrEmpty(skuName) && !string.IsNullOrEmpty(computeName))
            {
                // Example: Win32NT, version 10.0.14393.0, 64-bit, SKU "Standard", compute mode
                // "Dedicated" gives "Azure Windows 10.0.14393.0 [64-bit] - Standard - Dedicated
                // VM(s)". Equal values are appended once.
                if (skuName == computeName)
                {
                    osName += " - " + skuName;
                }
                else
                {
                    osName += " - " + skuName + " - " + computeName + " VM(s)";
                }
            }

            return osName;
        }
    }
}
