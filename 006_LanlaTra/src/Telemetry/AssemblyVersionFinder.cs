/*
 * Finds a loaded assembly by its simple name in the current AppDomain and returns its version as
 * "major.minor". If no loaded assembly has that name, it logs at debug level and returns null.
 */
using System;
using DalteNo.Logs;

namespace LanlaTra.Telemetry
{
    /// <inheritdoc />
    public class AssemblyVersionFinder : IAssemblyVersionFinder
    {
        /// <inheritdoc />
        public string GetVersionForAssembly(string name)
        {
            // loop through all the assemblies that are loaded
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var asname = assembly.GetName();

                if (asname.Name == name)
                {
                    return $"{asname.Version.Major}.{asname.Version.Minor}";
                }
            }

            Logging.GlobalLogger.Debug(() => $"Failed to determine version of assembly with name: {name} from the currently loaded assemblies.");

            return null;
        }
    }
}
