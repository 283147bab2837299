using System;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;

namespace Telrario.LocalClient
{
	/// <summary>
	/// Provides descriptive information about the server that can
	/// contribute to Assess' analysis of attack payload success for the containerized server.
	/// </summary>
	public static class IISContainerServerSupplementalData
	{
		/// <summary>
		/// Static initializing method.
		/// </summary>
		/// <param name="serverInfo">Information about the container server the agent runs inside, such as ServerType.</param>
		/// <param name="environment">Information about the local machine.</param>
		/// <param name="registry">A way to read information from the system registry.</param>
		/// <returns>the supplemental information for IIS server</returns>
		public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IEnvironment environment, IRegistry registry)
		{
			var serverData = new ServerSupplementalData();

			SetContainerVersion(serverData, serverInfo.ServerType, registry);
			serverData.DotNetVersion = environment.Version.ToString();
			serverData.CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";
			SetOperatingSystemInfo(serverData, environment, registry);
			serverData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
			serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
			serverData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

			return serverData;
		}

		private static void SetContainerVersion(ServerSupplementalData serverData, string serverType, IRegistry registry)
		{
			// Must run after ServerType is known; only "iis-express" or "iis" plus digits set a
			// container, other types leave it unset.
			if (serverType == "iis-express")
			{
				serverData.ContainerName = "iis-express";
			}
			else  if (Regex.IsMatch(serverType, "^iis[\\d]+$"))
			{
				serverData.ContainerName = "iis";
				// The registry value is null-checked, so an absent key leaves ContainerVersion
				// null.
				var value = registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "VersionString", null);
				var version = value?.ToString();
				// Strips the "Version " prefix, so "Version 10.0" becomes "10.0".
				serverData.ContainerVersion = version?.Replace("Version ", string.Empty);
			}
		}

		private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironment environment, IRegistry registry)
		{
			string osName = null;
			try
			{
				// Registry failures are logged and swallowed so a missing key never stops
				// supplemental data creation.
				osName = registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null)?.ToString();
			}
			catch (Exception e)
			{
				Logging.LogWarning("Could not get operating system version from the registry: " + e);
			}

			// Falls back to the runtime's OS version string when the registry product name is
			// unavailable.
			serverData.OSName = osName ?? environment.OsVersion.VersionString;

			serverData.CustomProperties["os.version"] = environment.OsVersion.Version.ToString();
			serverData.CustomProperties["os.servicepack"] = environment.OsVersion.ServicePack;
		}
	}
}
