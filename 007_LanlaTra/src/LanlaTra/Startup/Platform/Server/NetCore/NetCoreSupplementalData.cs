/*
 * Collects .NET Core host details into a ServerSupplementalData record. These are the runtime and
 * framework versions, CPU architecture, OS description and version, and processor data read from
 * environment variables.
 */
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Startup.Platform.Server.NetCore
{
	public class NetCoreSupplementalData
	{
		public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
		{
			var result = new ServerSupplementalData
			{
				ContainerName = "dotnet-core"
			};

			// A null .NET Core version becomes an empty string rather than null.
			result.ContainerVersion = runtimeUtil.NetCoreVersion ?? string.Empty;
			result.CPUArchitecture = runtimeUtil.OsArchitectureString;
			result.DotNetVersion = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;

			SetOperatingSystemInfo(result, environmentWrap);
			var numProcessors = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
			// Processor keys are added only when the variable is set. The same
			// NUMBER_OF_PROCESSORS value fills both the logical-processor and core entries, so a
			// value of 8 is reported as 8 of each.
			if (numProcessors != null)
			{
				result.CustomProperties["host.numlogicalprocessors"] = numProcessors;
				result.CustomProperties["host.numcores"] = numProcessors;
			}

			var processor = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

			if (processor != null)
			{
				result.CustomProperties["processor"] = processor;
			}

			return result;
		}

		private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironmentWrap environmentWrap)
		{
			serverData.OSName = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
			serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
			serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
		}
	}
}
