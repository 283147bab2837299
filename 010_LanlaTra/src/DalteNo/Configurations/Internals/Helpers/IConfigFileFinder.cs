/*
 * Lists the configuration file locations found, as a read-only indexed list.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Helpers
{
    public interface IConfigFileFinder
    {
        IReadOnlyList<ConfigFileLocation> GetConfigFileLocations();
    }
}
