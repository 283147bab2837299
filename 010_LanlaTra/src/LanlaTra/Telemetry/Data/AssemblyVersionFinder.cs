namespace LanlaTra.Telemetry.Data
{
    using System;
    using System.Linq;
    using DalteNo;
    using DalteNo.Logs;
    using NLog;

    public class AssemblyVersionFinder : IAssemblyVersionFinder
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(typeof(AssemblyVersionFinder).Name);

        public string GetVersionForAssembly(string name)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (var i = 0; i < assemblies.Length; i++)
            {
                var assemblyName = assemblies[i].GetName();
                // Plain string equality, so the match is ordinal and case-sensitive.
                if (assemblyName.Name == name)
                {
                    return assemblyName.Version.Major.ToString() + "." + assemblyName.Version.Minor;
                }
            }

            // Didn't find it.
            Logger.Debug(() => $"Failed to determine version of assembly with name: {name} from the currently loaded assemblies.");
            return null;
        }
    }
}
