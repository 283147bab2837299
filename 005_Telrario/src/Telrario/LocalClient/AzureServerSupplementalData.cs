using System;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;

namespace Telrario.LocalClient
{
	///
	/// <summary>
	/// Provides descriptive information about the server that can
	/// contribute to Assess' analysis of attack payload success for the containerized server.
	/// </summary>
	///
	public static class AzureServerSupplementalData
	{
		/// <summary>
		/// Static initializing method
		/// </summary>
		/// <param name="environment">for environment variables</param>
		/// <returns>the supplemental information for the Azure App Service server</returns>
		public static ServerSupplementalData Create(IEnvironment environment)
		{
			var serverData = new ServerSupplementalData();

			serverData.ContainerName = "Azure App Service";

			// DotNetVersion is the runtime version from the environment wrapper, not a parsed
			// install.
			serverData.DotNetVersion = environment.Version.ToString();
			serverData.OSName = GetOsName(environment);

			serverData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
			// Logical processors reuse the core count because only NUMBER_OF_PROCESSORS is read.
			serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
			serverData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

			return serverData;
		}

		/// <summary>
		/// Builds the formatted OS name from the platform, the OS version and the
		/// following environment variables:
		///   environment.GetEnvironmentVariable("WEBSITE_SKU");
		///   environment.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");
		///
		/// Here are some examples of the values we may see for the environment variables:
		///   OS = [platform]-[WEBSITE_SKU]-[WEBSITE_COMPUTE_MODE]
		///   Windows-Shared-Shared
		///   Windows-Free-Dedicated
		///   Windows-Basic-Dedicated
		///   Windows-Standard-Dedicated
		///   Windows-Premium–Dedicated
		///   Windows-Dynamic-Dynamic - This is the consumption app
		///   Windows-Isolated-Dedicated
		/// </summary>
		/// <param name="environment">for environment variables</param>
		/// <returns>the formatted OS name</returns>
		private static string GetOsName(IEnvironment environment)
		{
			string osName = "";
			// Any platform other than Unix or MacOSX is reported as Windows.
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

			// Version.ToString() is never empty, so the version is in practice always appended.
			var osVersion = environment.OsVersion.Version.ToString();
			if (!String.IsNullOrEmpty(osVersion))
			{
				osName = osName + " " + osVersion;
			}

			// This reads the real process Environment rather than the IEnvironment wrapper, so it
			// cannot be substituted by the wrapper.
			var bitOsPlatform = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
			osName = osName + " [" + bitOsPlatform + "]";

			var websiteSkew = environment.GetEnvironmentVariable("WEBSITE_SKU");
			var websiteComputeMode = environment.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");

			// The plan suffix is added only when both SKU and compute mode are present; one alone
			// adds nothing.
			if (!String.IsNullOrEmpty(websiteSkew) && !String.IsNullOrEmpty(websiteComputeMode))
			{
				// Equal values such as "Dynamic"/"Dynamic" print once, giving "... [64-bit] -
				// Dynamic".
				if (websiteSkew == websiteComputeMode)
				{
					osName = osName + " - " + websiteSkew;
				}
				else
				{
					// Different values give for example "... [64-bit] - Standard - Dedicated
					// VM(s)".
					osName = osName + " - " + websiteSkew + " - " + websiteComputeMode  + " VM(s)" ;
				}
			}

			return osName;
		}
	}
}
