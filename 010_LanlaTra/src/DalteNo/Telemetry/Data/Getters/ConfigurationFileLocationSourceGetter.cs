/*
 * Reports which known configuration file locations currently exist, as a comma-joined list of
 * their names, or "unknown" when none do.
 */
using System.Linq;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry.Data.Getters
{
    public class ConfigurationFileLocationSourceGetter
    {
        private readonly IConfigFileFinder _configFileFinder;
        private readonly IFileWrap _fileWrap;
        public ConfigurationFileLocationSourceGetter(IConfigFileFinder configFileFinder, IFileWrap fileWrap)
        {
            _configFileFinder = configFileFinder;
            _fileWrap = fileWrap;
        }

        public string GetConfigurationFileLocationSource()
        {
            // The filter is lazy, so Any and Join each call Exists again on every path.
            var fileLocations = _configFileFinder.GetConfigFileLocations().Where(x => _fileWrap.Exists(x.Path));

            if (!fileLocations.Any())
            {
                return "unknown";
            }

            // Names follow the finder's order, e.g. existing locations A and B give "A,B".
            return string.Join(",", fileLocations.Select(x => x.Name));
        }
    }
}
