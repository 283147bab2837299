/*
 * Creates a file value source for one config file location.
 */
using DalteNo.Configurations.Internals.Helpers;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public interface IFileConfigValueSourceFactory
    {
        IFileConfigValueSource Create(ConfigFileLocation configFileLocation);
    }
}
