/*
 * Reads string values from the AppSettings of an injected IConfigurationManager for the provider
 * in this namespace. A missing manager, missing settings, an empty value or a thrown exception all
 * produce a false result with a null or empty value.
 */
using DalteNo.Configurations.ValueSources;
using DalteNo.Logs;
using DalteNo.Wrappers;
using System;

namespace LanlaTraNetFramework.Configurations
{
    public class SystemConfigurationValueSource : ValueSource
    {
        private readonly IConfigurationManager configManager;

        public SystemConfigurationValueSource(IConfigurationManager configManager)
        {
            this.configManager = configManager;
        }

        /// <summary>
        /// Nothing to prepare, since every lookup goes straight to configManager.
        /// </summary>
        public override void Initialize() { }

        public bool TryGetValue(string key, out string value)
        {
            try
            {
                value = configManager?.AppSettings?[key];
                // An empty string counts as absent, so the provider moves on to the next key form.
                return !string.IsNullOrEmpty(value);
            }
            catch (Exception e)
            {
                Logging.LogWarning($"{nameof(SystemConfigurationValueSource)}: Error retrieving value for {key}.  Error: {e}");
                value = null;
                return false;
            }
        }
    }
}
