/*
 * Reads the TELRARIO_CONFIG_PATH environment variable once, at construction, and trims it. A
 * non-empty result sets the "set" flag and checks whether a file exists at that path. An unset
 * variable leaves the path null and a whitespace-only one leaves it empty; in both cases both
 * flags stay false and no file check runs.
 */
using DalteNo.Wrappers;

namespace DalteNo.Configurations.Utilities
{
    public class EnvironmentConfigPathResolver : IEnvironmentConfigPathResolver
    {
        public string EnvironmentConfigLocation => "TELRARIO_CONFIG_PATH";
        public string EnvironmentConfigPath { get; }
        public bool IsEnvironmentConfigPathSet { get; }
        public bool DoesEnvironmentConfigPathExist { get; }

        public EnvironmentConfigPathResolver(IEnvironmentWrap environmentWrap, IFileWrap fileWrap)
        {
            EnvironmentConfigPath = environmentWrap.GetEnvironmentVariable(EnvironmentConfigLocation)?.Trim();

            if (EnvironmentConfigPath != null && !string.IsNullOrEmpty(EnvironmentConfigPath))
            {
                IsEnvironmentConfigPathSet = true;
                DoesEnvironmentConfigPathExist = fileWrap.Exists(EnvironmentConfigPath);
            }
        }
    }
}
