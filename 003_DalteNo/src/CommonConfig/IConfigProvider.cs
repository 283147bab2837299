using DalteNo.CommonConfig.TeamServer;
using DalteNo.TeamServerMessages;
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.CommonConfig.Serialization;

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// A config source; GetValue returns false when the key is not served, so callers can try the
    /// next provider.
    /// </summary>
    public interface IConfigProvider
    {
        /// <summary>
        /// Event handler for configuration changes
        /// </summary>
        event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// Attempts to retrieve a configuration value associated with the name, given optional server and app settings (for TS provider) 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="features"></param>
        /// <param name="appSettings"></param>
        /// <returns></returns>
        bool GetValue(string name, out object value, Features features, AppCreationSettings appSettings);

        /// <summary>
        /// Gathers all of the keys this implementation supports and adds them to the HashSet sent in
        /// </summary>
        /// <param name="configKeys"></param>
        void AddConfigKeysToSet(HashSet<string> configKeys);

        /// <summary>
        /// Kicks off monitoring of implemented configurations, if needed.
        /// </summary>
        void StartMonitoringForChanges();

        /// <summary>
        /// Checks for a change in the TS Server config settings. This assumes and requires this to be a one time event
        /// per receipt of a new server feature set.
        /// </summary>
        void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures);

        /// <summary>
        /// Checks for a change in the TS app settings. This assumes and requires this to be a one time event
        /// per receipt of a new app set.
        /// </summary>
        void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings);

        /// <summary>
        /// Updates the TS config. This is normally from the remote injector receiving new values
        /// </summary>
        /// <param name="values"></param>
        void UpdateConfig(SerializableDictionary<string, string> values);

        /// <summary>
        /// Gets the current version of the TS config for remote injection
        /// </summary>
        /// <returns></returns>
        int GetConfigVersion();
    }
}
