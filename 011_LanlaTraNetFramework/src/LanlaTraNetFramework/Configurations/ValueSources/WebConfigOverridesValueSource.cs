/*
 * Looks up configuration overrides in the app settings of an injected IConfigurationManager,
 * reporting a value only when it is non-empty.
 */
using System;
using DalteNo.Configurations.ValueSources;
using DalteNo.Wrappers;
using DalteNo.Utilities;

namespace LanlaTraNetFramework.Configurations.ValueSources
{
    public class WebConfigOverridesValueSource : ValueSource
    {
        private readonly IConfigurationManager _configManager;

        public WebConfigOverridesValueSource(IConfigurationManager configManager)
        {
            _configManager = configManager;
        }

        public override void Initialize() { }

        public bool TryGetValue(string key, out string value)
        {
            try
            {
                // A null manager or null AppSettings gives value null instead of throwing.
                value = _configManager?.AppSettings?[key];
                // An empty setting counts as missing, so callers move on to their next candidate
                // key.
                return !string.IsNullOrEmpty(value);
            }
            catch (Exception e)
            {
                // Lookup failures become a logged warning and a miss rather than an exception for
                // the caller.
                Logging.LogWarning($"{nameof(WebConfigOverridesValueSource)}: Error retrieving value for {key}.  Error: {e}");
                
                // catch and log any exceptions to be robust to config string failure
                value = null;
                return false;
            }
        }
    }
}
