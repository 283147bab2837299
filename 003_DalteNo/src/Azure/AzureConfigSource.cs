/*
 * Exposes Azure default config values through IConfigSource and forwards overrides to them;
 * credential protection and change monitoring are empty here.
 */
using DalteNo.Config;
using System;

namespace DalteNo.Azure
{
    public class AzureConfigSource : IConfigSource
    {
        public BaseConfigValues Values { get; private set; }

        public AzureConfigSource(AzureDefaultConfigValues values)
        {
            Values = values;
        }

        public void OverrideConfigValue(string key, string value)
        {
            Values.OverrideConfigValue(key, value);
        }

        public void ProtectCredentials()
        {
        }

        public void StartMonitoringForChanges()
        {
            if (ConfigChanged != null) { };  //avoid unused warnings
        }

        /// <summary>
        /// This class never raises it, so subscribers are not notified of changes.
        /// </summary>
        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;
    }
}
