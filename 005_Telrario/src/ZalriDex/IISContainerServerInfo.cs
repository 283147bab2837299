/*
 * Describes a process hosted by IIS or IIS Express. LocalClientEnvironmentFactory uses it for
 * Docker. IISContainerServerInfo fixes name, path and type in its constructor.
 * IISContainerServerSupplementalData.Create then reads that type to decide whether to look up the
 * IIS version string, so the info object must exist first. The IIS major version and Windows
 * product name are read from the registry under try/catch, falling back to defaults with a logged
 * warning.
 */
namespace ZalriDex
{
    using System;

    using DalteNo.CommonConfig;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.Utilities;
    using DalteNo.Wrappers;
    using DalteNo.TeamServerMessages.ServerSupplementalData;
    using DalteNo.Logs;

    public class IISContainerServerInfo : IRequestServerInfo
    {
        public IISContainerServerInfo(Config config, IEnvironment environment, IRegistry registry, string serverPath)
        {
            this.ServerName = DetermineServerName(config, environment);
            this.ServerPath = serverPath;
            this.ServerType = DetermineServerTypeFromExePath(serverPath, registry);
        }

        private static string DetermineServerName(Config config, IEnvironment environment)
        {
            var configServerName = config.GetStringValue("server.name");

            // Same rule as the Azure host: a configured name matching the machine name is ignored.
            if (!string.IsNullOrEmpty(configServerName) && configServerName != environment.MachineName)
            {
                return configServerName;
            }

            return environment.MachineName;
        }

        private static string DetermineServerTypeFromExePath(string serverPath, IRegistry registry)
        {
            // Stays "unknown" for an empty path or any executable other than the two recognised
            // below.
            var serverType = "unknown";
            if (string.IsNullOrEmpty(serverPath))
            {
                return serverType;
            }

            // EndsWith here is case-sensitive, so a path ending in "W3WP.EXE" would stay
            // "unknown".
            if (serverPath.EndsWith("iisexpress.exe"))
            {
                serverType = "iis-express";
            }
            else if (serverPath.EndsWith("w3wp.exe"))
            {
                int majorVersion;
                try
                {
                    // Convert.ToInt32 turns a missing (null) value into 0, which the mapping below
                    // then treats as version 7.
                    majorVersion = Convert.ToInt32(registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "MajorVersion", null));
                }
                catch (Exception ex)
                {
                    Logging.LogWarning("Could not get IIS version from registry.  Using default value 7. Error: " + ex);
                    majorVersion = 7;
                }
                // Example: MajorVersion 10 gives "iis10"; 0 or a negative value gives "iis7".
                serverType = "iis" + (majorVersion > 0 ? majorVersion : 7);
            }

            return serverType;
        }

        public string ServerType { get; private set; }

        public string ServerPath { get; private set; }

        public string ServerName { get; private set; }

        public DateTime ServerActivityLastUpdate { get; set; }

        public ServerFeatureConfig FeatureConfig { get; set; }

        public int ConfigVersion { get; private set; }

        public void IncrementConfigVersion()
        {
            this.ConfigVersion++;
        }
    }

    public static class IISContainerServerSupplementalData
    {
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IEnvironment environment, IRegistry registry)
        {
            var serverData = new ServerSupplementalData();

            // Relies on the ServerType produced by IISContainerServerInfo, so the two must agree
            // on the "iis-express" and "iisN" strings.
            SetContainerVersion(serverData, serverInfo.ServerType, registry);
            serverData.DotNetVersion = environment.Version.ToString();
            // Reflects the operating system's bitness through the static Environment, not the
            // wrapper.
            serverData.CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";

            SetOperatingSystemInfo(serverData, environment, registry);

            serverData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        private static void SetContainerVersion(ServerSupplementalData serverData, string serverType, IRegistry registry)
        {
            if (serverType == "iis-express")
            {
                serverData.ContainerName = "iis-express";
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(serverType, "^iis[\\d]+$"))
            {
                serverData.ContainerName = "iis";
                // This read is outside any try/catch, unlike the other registry reads in this
                // file.
                string iisVersion = registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "VersionString", null)?.ToString();
                // Example: "Version 10.0" becomes "10.0"; a missing value leaves ContainerVersion
                // null.
                serverData.ContainerVersion = iisVersion?.Replace("Version ", string.Empty);
            }
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironment environment, IRegistry registry)
        {
            string osName = null;
            try
            {
                osName = registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null)?.ToString();
            }
            catch (Exception ex)
            {
                Logging.LogWarning($"Could not get operating system version from the registry: {ex}");
            }

            // Falls back to the environment's version string when the product name is missing or
            // the registry read threw.
            serverData.OSName = osName ?? environment.OsVersion.VersionString;
            serverData.CustomProperties["os.version"] = environment.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environment.OsVersion.ServicePack;
        }
    }
}
