/*
 * Builds the supplemental server data sent with startup messages for a .NET Core host. Create
 * fills in the container, runtime and CPU fields, then the OS fields and the processor custom
 * properties from environment variables.
 */
using System;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace Telrario.LocalClient
{
    /// <summary>
    /// Provider of information bundled with startup messages.
    /// </summary>
    public class NetCoreSupplementalData
    {
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IEnvironment environment, IRuntimeUtil runtimeUtil)
        {
            var supplementalData = new ServerSupplementalData();
            supplementalData.ContainerName = "dotnet-core";
            // A missing .NET Core version becomes an empty string rather than null.
            supplementalData.ContainerVersion = runtimeUtil.NetCoreVersion ?? string.Empty;
            supplementalData.DotNetVersion = environment.Version.ToString();
            // Reports the OS bitness, so a 32-bit process on a 64-bit OS still reports x64.
            supplementalData.CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";

            AddOsDetails(supplementalData, environment);

            // The chained assignment gives both keys the same value; it is null when
            // NUMBER_OF_PROCESSORS is unset.
            supplementalData.CustomProperties["host.numlogicalprocessors"] =
                supplementalData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS") ?? null;
            supplementalData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            return supplementalData;
        }

        private static void AddOsDetails(ServerSupplementalData supplementalData, IEnvironment environment)
        {
            supplementalData.OSName = environment.OsVersion.VersionString;
            supplementalData.CustomProperties["os.version"] = environment.OsVersion.Version.ToString();
            supplementalData.CustomProperties["os.servicepack"] = environment.OsVersion.ServicePack;
        }       
    }
}
