using System;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;

namespace Telrario.LocalClient
{
    public static class IISContainerServerSupplementalData
    {
        /// <summary>
        /// Sets the constant supplemental server data available in IIS Express. Some keys were normalized between IIS Express and IIS but different between IIS Express and Azure.
        /// </summary>
        /// <param name="serverInfo">There are different server providers, e.g., IIS vs IISExpress, which have different properties and tags to read</param>
        /// <param name="environment">The util class around <see cref="System.Environment"/> to support testing</param>
        /// <param name="registry">The wrapper object to read registry values in a testable manner</param>
        /// <returns>A server supplemental data object with some properties set</returns>
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IEnvironment environment, IRegistry registry)
        {
            var serverSupplementalData = new ServerSupplementalData();
            // Container name and version are set only for IIS Express or IIS server types; other
            // types leave them null.
            SetContainerNameAndVersion(serverSupplementalData, serverInfo.ServerType, registry);
            serverSupplementalData.DotNetVersion = environment.Version.ToString();
            // Architecture reflects the operating system, not the process, so a 32-bit process on
            // 64-bit Windows still reports x64.
            serverSupplementalData.CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            SetOSNameAndRelatedProperties(serverSupplementalData, environment, registry);
            serverSupplementalData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS") ?? null;
            serverSupplementalData.CustomProperties["host.numlogicalprocessors"] = serverSupplementalData.CustomProperties["host.numcores"]; // Same value as host.numcores
            serverSupplementalData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverSupplementalData;
        }

        private static void SetContainerNameAndVersion(ServerSupplementalData serverSupplementalData, string serverType, IRegistry registry)
        {
            // Checks first to see if this is an IIS Express app. If it matches, the OR condition short-circuits the Regex.IsMach method
            // and saves a few cycles of execution.
            if (serverType == "iis-express" || Regex.IsMatch(serverType, @"^iis[\d]+$"))
            {
                serverSupplementalData.ContainerName = serverType;
                // A missing key or value yields null, which leaves ContainerVersion null rather
                // than failing.
                var containerVersionFromRegistry = registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\InetStp", "VersionString", null);
                string text = (containerVersionFromRegistry == null) ? null : containerVersionFromRegistry.ToString();
                // Strips the "Version " prefix, so a value like "Version 10.0" is stored as
                // "10.0".
                serverSupplementalData.ContainerVersion = (text != null) ? text.Replace("Version ", string.Empty) : null;
            }
        }

        /// <summary>
        /// Sets the OSName, os.version and os.servicepack, according to
        /// convention. Falls back to OsVersion.VersionString, a
        /// non-conventional OSName, if the Registry key is absent.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="environment"></param>
        /// <param name="registry"></param>
        private static void SetOSNameAndRelatedProperties(ServerSupplementalData s, IEnvironment environment, IRegistry registry)
        {
            string text = null;
            try
            {
                // Grabs full OS name from the registry, if permissions allow.
                // Falls back to the non-conventional, but provided members.
                object registryProductNameObj = registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", null);
                // A missing ProductName leaves text null so the version string fallback below is
                // used.
                text = ((registryProductNameObj == null) ? null : registryProductNameObj.ToString());
            }
            catch (Exception ex)
            {
                // Registry read failures, such as denied permissions, are logged and swallowed so
                // data collection continues with the fallback name.
                Logging.LogWarning("Could not get operating system version from the registry: " + ((ex == null) ? null : ex.ToString()));
            }
            // OSName falls back to OsVersion.VersionString only when the registry gave no product
            // name; os.version and os.servicepack always come from OsVersion.
            s.OSName = (text ?? environment.OsVersion.VersionString);
            s.CustomProperties["os.version"] = environment.OsVersion.Version.ToString();
            s.CustomProperties["os.servicepack"] = environment.OsVersion.ServicePack;
        }
    }
}
