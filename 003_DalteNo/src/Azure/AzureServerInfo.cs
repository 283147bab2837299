/*
 * Works out which server name an Azure web app reports, and exposes fixed server type and path
 * strings. A configured server.name is used unless it is empty or equals the machine name.
 * Otherwise the name is parsed from WEBSITE_OWNER_NAME, with REGION_NAME taking precedence over
 * the parsed region. If parsing fails or throws, the machine name is used. ConfigVersion is a
 * counter that callers bump.
 */
using DalteNo.CommonConfig;
using DalteNo.Wrappers;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using System;

namespace DalteNo.Azure
{
    using Config = DalteNo.CommonConfig.Config;

    public class AzureServerInfo : IRequestServerInfo
    {
        public AzureServerInfo(Config config, IEnvironment environment)
        {
            SetServerName(config, environment);
        }

        private void SetServerName(Config config, IEnvironment environment)
        {
            string serverName = config.GetStringValue("server.name");
            // A configured name equal to the machine name gets no special treatment, so the
            // platform variables are tried instead.
            if (!string.IsNullOrEmpty(serverName) && serverName != environment.MachineName)
            {
                ServerName = serverName;
                return;
            }

            // in the cloud, the machine name is always the same
            string platformProvidedName = environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            string regionName = environment.GetEnvironmentVariable("REGION_NAME");

            try
            {
                if (!string.IsNullOrEmpty(platformProvidedName))
                {
                    // For example, "abc+group-WestUSwebspace" splits into two parts. Removing
                    // "webspace" gives "group-WestUS", so the dash sits at index 5. The result is
                    // "group - WestUS", or "group - " followed by REGION_NAME when that variable
                    // is set.
                    var splitRegionAndName = platformProvidedName.Split('+');
                    if (splitRegionAndName.Length == 2)
                    {
                        platformProvidedName = splitRegionAndName[1].Replace("webspace", "");
                        int loc = platformProvidedName.IndexOf("-");
                        // The dash must come after at least two characters; a dash at index 0 or
                        // 1, or no dash at all, falls through to the machine name.
                        if (loc > 1)
                        {
                            string beName = platformProvidedName.Substring(0, loc);
                            if (string.IsNullOrEmpty(regionName))
                            {
                                regionName = platformProvidedName.Substring(loc + 1);
                            }
                            ServerName = String.Format("{0} - {1}", beName, regionName);
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                ServerName = environment.MachineName;
            }

            // Also reached whenever a parse condition above is not met.
            ServerName = environment.MachineName;
        }

        public string ServerType { get { return "azurepaas"; } }

        public string ServerPath { get { return "Azure Web App"; } }

        /// <summary>
        /// Server hostname
        /// </summary>
        public string ServerName { get; private set; }

        /// <summary>
        /// time of last activity from the agent
        /// </summary>
        public DateTime ServerActivityLastUpdate { get; set; }

        public ServerFeatureConfig FeatureConfig { get; set; }

        public int ConfigVersion { get; private set; }

        public void IncrementConfigVersion()
        {
            ConfigVersion++;
        }
    }
}
