using DalteNo.CommonConfig.TeamServer;
using DalteNo.TeamServerMessages;
using System.Collections.Generic;

namespace DalteNo.CommonConfig
{
    public interface IConfig
    {
        /// <summary>
        /// Raised with the keys that changed, so listeners can reread only those.
        /// </summary>
        event System.EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// Gets the string value of a configuration setting
        /// </summary>
        /// <param name="name"></param>
        /// <param name="features"></param>
        /// <returns></returns>
        string GetStringValue(string name, Features features = null, AppCreationSettings appSettings = null);

        /// <summary>
        /// Gets the int value of a configuration setting
        /// </summary>
        /// <param name="name"></param>
        /// <param name="features"></param>
        /// <returns></returns>
        int GetIntValue(string name, Features features = null, AppCreationSettings appSettings = null);

        /// <summary>
        /// Gets the bool value of a configuration setting
        /// </summary>
        /// <param name="name"></param>
        /// <param name="features"></param>
        /// <returns></returns>
        bool GetBoolValue(string name, Features features = null, AppCreationSettings appSettings = null);

        /// <summary>
        /// Gets the string[] value of a configuration setting
        /// </summary>
        /// <param name="name"></param>
        /// <param name="features"></param>
        /// <returns></returns>
        string[] GetStringArrayValue(string name, Features features = null, AppCreationSettings appSettings = null);

        /// <summary>
        /// Providers that have nothing to watch may ignore this.
        /// </summary>
        void StartMonitoringForChanges();

        /// <summary>
        /// Meant to be called once per new feature set received, as required by the providers.
        /// </summary>
        void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures);
        void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings);

        /// <summary>
        /// Returns the union of keys the providers support.
        /// </summary>
        HashSet<string> GetKeys();

        /// <summary>
        /// Updates the config values that every provider that is ISettable can get
        /// </summary>
        /// <param name="values"></param>
        void PublishConfigUpdate(SerializableDictionary<string, string> values);

        /// <summary>
        /// Both arguments default to 0, the same value the TS provider always reports.
        /// </summary>
        int GetConfigVersion(int serverVersion=0, int appVersion=0);
    }
}
