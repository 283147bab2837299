/*
 * File-backed value source that also reports which config file location supplied a value, the file
 * path, and whether the file is valid.
 */
using DalteNo.Configurations.Internals.Helpers;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public interface IFileConfigValueSource : IValueSource
    {
        bool TryGetValue(string key, out string value, out ConfigFileLocation source);

        string ConfigFilePath { get; }

        bool IsConfigFileValid { get; }
    }
}
