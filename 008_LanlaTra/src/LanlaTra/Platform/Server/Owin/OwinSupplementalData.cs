/*
 * Builds the supplemental server data for OWIN hosts. It records a fixed container name, the
 * runtime version, the process bitness and the OS description, plus the OS version, service pack
 * and processor details as string-keyed custom properties.
 */
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using System;
using System.Runtime.InteropServices;

namespace LanlaTra.Platform.Server.Owin
{
	public class OwinSupplementalData
	{
		public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
		{
			var supplementalData = new ServerSupplementalData
			{
				ContainerName = "owin",
				ContainerVersion = environmentWrap.Version?.ToString() ?? string.Empty,
				DotNetVersion = environmentWrap.Version?.ToString() ?? string.Empty,
				CPUArchitecture = runtimeUtil.X64BitProcess ? "x64" : "x86",
				OSName = RuntimeInformation.OSDescription,
			};

			supplementalData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
			supplementalData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
			supplementalData.CustomProperties["host.numlogicalprocessors"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
			supplementalData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
			supplementalData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
			return supplementalData;
		}
	}
}
