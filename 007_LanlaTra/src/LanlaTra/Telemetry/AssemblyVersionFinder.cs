/*
 * Scans the assemblies loaded in the current AppDomain for the first whose simple name equals the
 * given name exactly, returning its version as "major.minor", or null if none is loaded.
 */
namespace LanlaTra.Telemetry
{
  using System;
  
  using NLog;

  using NLogManager = Common.Logs.NLogManager;

  public class AssemblyVersionFinder : IAssemblyVersionFinder
  {
    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AssemblyVersionFinder));
    
    public string GetVersionForAssembly(string name)
    {
      var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
      for (var index = 0; index < loadedAssemblies.Length; index++)
      {
        var assemblyName = loadedAssemblies[index].GetName();
        if (assemblyName.Name == name)
        {
          var major = assemblyName.Version.Major;
          var minor = ".";
          var revision = assemblyName.Version.Minor;
          return $"{major}{minor}{revision}";
        }
      }
      
      Logger.Debug(() => $"Failed to determine version of assembly with name: {name} from the currently loaded assemblies.");
      return null;
    }
  }
}
