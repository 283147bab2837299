using System;
using System.Collections.Generic;
using System.IO;
using DalteNo.Configurations.Utilities;
using DalteNo.Utilities;

namespace DalteNo.Configurations.Internals.Helpers
{
    /// <summary>
    /// Lists the places a telrario_security.yaml file is read from, highest precedence first: the
    /// path named by the TELRARIO_CONFIG_PATH environment variable, the application's directory
    /// and the agent's data directory. A place is listed whether or not its file exists, so that
    /// a file created later can be watched for.
    /// </summary>
    public class ConfigFileFinder : ILayeredConfigFileFinder
    {
        public const string ConfigFileName = "telrario_security.yaml";

        private readonly IReadOnlyList<ConfigFileLocation> _locations;

        public ConfigFileFinder(IEnvironmentConfigPathResolver environmentConfigPathResolver, ITelrarioDirectoryProvider directoryProvider)
        {
            var locations = new List<ConfigFileLocation>();

            if (environmentConfigPathResolver.IsEnvironmentConfigPathSet)
            {
                locations.Add(new ConfigFileLocation("environment_variable", Path.GetFullPath(environmentConfigPathResolver.EnvironmentConfigPath)));
            }

            AddDirectory(locations, "application", AppDomain.CurrentDomain.BaseDirectory);
            AddDirectory(locations, "agent_data", directoryProvider.DataDirectory);

            _locations = locations.AsReadOnly();
        }

        public IReadOnlyList<ConfigFileLocation> GetConfigFileLocations()
        {
            return _locations;
        }

        private static void AddDirectory(List<ConfigFileLocation> locations, string name, string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            var path = Path.GetFullPath(Path.Combine(directory, ConfigFileName));
            if (!locations.Exists(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                locations.Add(new ConfigFileLocation(name, path));
            }
        }
    }
}
