/*
 * Fills a ServerSupplementalData record for an OWIN host, taking both the container version and
 * the .NET version from the environment's Version. OS and processor details are added as custom
 * properties.
 */
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Startup.Platform.Server.Owin
{
	public class OwinSupplementalData
	{
		public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
		{
			// A null Version yields empty strings for both version fields.
			var result = new ServerSupplementalData
			{
				ContainerName = "owin",
				ContainerVersion = environmentWrap.Version?.ToString() ?? string.Empty,
				DotNetVersion = environmentWrap.Version?.ToString() ?? string.Empty,
				CPUArchitecture = runtimeUtil.OsArchitectureString,
				OSName = System.Runtime.InteropServices.RuntimeInformation.OSDescription
			};

			result.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
			result.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
			// Unlike the .NET Core variant, these keys are written without a null check, so
			// whatever GetEnvironmentVariable returns is stored. One NUMBER_OF_PROCESSORS reading
			// serves both logical processors and cores.
			result.CustomProperties["host.numlogicalprocessors"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
			result.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
			result.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

			return result;
		}
	}
}
