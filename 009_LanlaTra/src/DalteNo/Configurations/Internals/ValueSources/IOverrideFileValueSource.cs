namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// Source of agent configuration key and values to be overridden.
    ///
    /// Example of such file would be an agent side configuration file
    /// which may dictate different values than a TeamServer (global,org,app)
    /// </summary>
    public interface IOverrideFileValueSource : IValueSource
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
