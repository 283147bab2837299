/*
 * Scans the assemblies loaded in the current AppDomain for the first one whose simple name matches
 * exactly, and returns its version as "major.minor". If none matches, it logs at debug level and
 * returns null.
 */
namespace LanlaTra.Telemetry
{
    using System;
    using Common.Logs;
    using NLog;

    public class AssemblyVersionFinder : IAssemblyVersionFinder
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AssemblyVersionFinder");

        public string GetVersionForAssembly(string name)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var i = 0; i < assemblies.Length; i++)
            {
                var assemblyName = assemblies[i].GetName();
                if (assemblyName.Name == name)
                {
                    return assemblyName.Version.Major.ToString() + "." + assemblyName.Version.Minor.ToString();
                }
            }

            Logger.Debug(() => "Failed to determine version of assembly with name: " + name + " from the currently loaded assemblies.");
            return null;
        }
    }
}
