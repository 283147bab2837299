/*
 * Reads string values by key from the wrapped configuration manager's AppSettings and reports
 * through a bool whether a usable value was found.
 */
using System;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.Wrappers;

namespace LanlaTraNetFramework.Configurations
{
    public class SystemConfigurationValueSource : ValueSource
    {
        private readonly IConfigurationManager _configManager;

        public SystemConfigurationValueSource(IConfigurationManager configManager)
        {
            this._configManager = configManager;
        }

        public bool TryGetValue(string key, out string value)
        {
            try
            {
                value = _configManager?.AppSettings?[key];
                // A null manager, null AppSettings or an empty value all count as not found.
                return !string.IsNullOrEmpty(value);
            }
            catch (Exception e)
            {
                // Any exception is logged and returned as not found with a null value, so callers
                // never see it.
                Logging.LogWarning($"{nameof(SystemConfigurationValueSource)}: Error retrieving value for {key}.  Error: {e}");
                value = null;
                return false;
            }
        }
    }
}
