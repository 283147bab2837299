namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// Marker interface for file configuration sources e.g. appsettings, TelrarioConfig
    /// </summary>
    public interface IFileConfigValueSource : IValueSource
    {
        /// <summary>
        /// Tries to get the value from the source.
        /// </summary>
        /// <param name="key">Key to be retireved from the file.</param>
        /// <param name="value">Value found in the file or null if not found.</param>
        /// <returns>True if the key exists in the file, false otherwise.</returns>
        bool TryGetValue(string key, out string value);
    }
}
