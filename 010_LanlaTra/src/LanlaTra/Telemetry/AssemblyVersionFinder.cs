/*
 * Looks up the major.minor version of an assembly by its simple name among the assemblies already
 * loaded in the current AppDomain. It returns null, after a debug log, when no loaded assembly has
 * that name.
 */
using DalteNo.Logs;
using NLog;
using System;
using System.Linq;

namespace LanlaTra.Telemetry
{
    public class AssemblyVersionFinder : IAssemblyVersionFinder
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AssemblyVersionFinder");

        public string GetVersionForAssembly(string name)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                var assemblyName = assemblies[i].GetName();
                // This is an exact, case-sensitive match, and the first loaded match wins.
                if (assemblyName.Name == name)
                {
                    // Build and revision are dropped, so 4.0.30319.0 becomes "4.0".
                    return assemblyName.Version.Major.ToString() + "." + assemblyName.Version.Minor.ToString();
                }
            }

            Logger.Debug(() => $"Failed to determine version of assembly with name: {name} from the currently loaded assemblies.");
            return null;
        }
    }
}
