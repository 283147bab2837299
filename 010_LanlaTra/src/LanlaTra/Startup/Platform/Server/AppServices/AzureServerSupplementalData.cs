/*
 * Builds the ServerSupplementalData for an Azure App Service host from environment values. Create
 * sets a fixed container name, the runtime version, processor properties and an OS name. GetOsName
 * builds that name in order: a platform label, the OS version, the architecture in brackets, then
 * an optional plan suffix.
 */
using System;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Startup.Platform.Server.AppServices
{
	/// <summary>
	/// Populates hosting server supplemental data for for Azure App Services
	/// </summary>
	public static class AzureServerSupplementalData
	{
		/// <summary>
		/// Populates an instance of <see cref="ServerSupplementalData"/> with host server specific information.
		/// </summary>
		public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
		{
			var serverSupplementalData = new ServerSupplementalData();

			serverSupplementalData.ContainerName = "Azure App Service";
			serverSupplementalData.DotNetVersion = environmentWrap.Version.ToString();
			serverSupplementalData.OSName = GetOsName(environmentWrap, runtimeUtil);
			serverSupplementalData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
			// This reuses the processor count just read and does no second lookup, so the two
			// properties always match.
			serverSupplementalData.CustomProperties["host.numlogicalprocessors"] = serverSupplementalData.CustomProperties["host.numcores"];
			serverSupplementalData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

			return serverSupplementalData;
		}

		/// <summary>
		/// Gets the Azure App Service formatted OS name from the environment.
		/// </summary>
		private static string GetOsName(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
		{
			string os = null;
			// The default branch catches Win32NT and every other PlatformID besides Unix and
			// MacOSX, so they all get the Windows label.
			switch (environmentWrap.OsVersion.Platform)
			{
				case PlatformID.Unix:
					os = "Azure Unix";
					break;
				case PlatformID.MacOSX:
					os = "Azure Mac OS X";
					break;
				default:
					os = "Azure Windows";
					break;
			}

			var version = environmentWrap.OsVersion.Version.ToString();

			if (string.IsNullOrEmpty(version) == false)
			{
				os += $" {version}";
			}

			// The architecture is appended even when the version was skipped.
			os += $" [{runtimeUtil.OsArchitectureString}]";

			var skuName = environmentWrap.GetEnvironmentVariable("WEBSITE_SKU");
			var computeMode = environmentWrap.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");

			// The suffix needs both variables set; if either is null or empty, nothing is added.
			if (string.IsNullOrEmpty(skuName) == false &&
				string.IsNullOrEmpty(computeMode) == false)
			{
				// Equal values are written once. For example, Win32NT, version 10.0.17763.0,
				// architecture X64, SKU Basic and compute mode Dedicated give "Azure Windows
				// 10.0.17763.0 [X64] - Basic - Dedicated VM(s)".
				if (skuName == computeMode)
				{
					os += $" - {skuName}";
				}
				else
				{
					os += $" - {skuName} - {computeMode} VM(s)";
				}
			}
			return os;
		}
	}
}
