using System.Collections.Generic;
using DalteNo.Configurations.Internals.Helpers;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// Reads configuration from several YAML files at once, an earlier file's value winning.
    /// </summary>
    public interface ILayeredFileConfigValueSource : IValueSource
    {
        /// <summary>
        /// The paths of the files that were found and parsed.
        /// </summary>
        IReadOnlyCollection<string> ResolvedFileLocations { get; }

        bool TryGetValue(string key, out string value, out ConfigFileLocation source);
    }
}
