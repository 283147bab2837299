using System;

namespace DalteNo.Config
{
    /// <summary>
    /// A configuration source that exposes its values and raises ConfigChanged when its backing
    /// store changes.
    /// </summary>
    public interface IConfigSource
    {
        /// <summary>
        /// Start monitoring this source for changes (i.e. file watchers for config files)
        /// </summary>
        void StartMonitoringForChanges();

        /// <summary>
        /// Triggered when there is a notification that the config source for this object has changed
        /// </summary>
        event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// The available configuration values
        /// </summary>
        BaseConfigValues Values { get; }

        /// <summary>
        /// Override the value for a key
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="value">value</param>
        void OverrideConfigValue(string key, string value);
    }
}
