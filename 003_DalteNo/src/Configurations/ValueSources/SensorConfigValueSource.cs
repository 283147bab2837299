using System.Collections.Generic;
using DalteNo.CommonConfig.Serialization;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.ValueSources
{
    /// <summary>
    /// This represents a single store of configuration values remotely fetched from TS
    /// </summary>
    public class SensorConfigValueSource : ValueSource
    {
        /// <summary>
        /// This cache only grows; keys that the server stops sending keep their last value.
        /// </summary>
        private readonly IDictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// Updates the config with new values
        /// </summary>
        /// <param name="values">Values to add/replace</param>
        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            // Existing keys are overwritten and new keys are added, so the most recent server push
            // wins for each key.
            foreach (var key in values.Keys)
            {
                if (_values.ContainsKey(key))
                {
                    _values[key] = values[key];
                }
                else
                {
                    _values.Add(key, values[key]);
                }
            }
            // Raised once per update so that consumers drop their cached configuration and read it
            // again.
            OnSourceChanged();
        }

        /// <summary>
        /// Fetches a single value from the config and returns bool indicating if it existed
        /// </summary>
        /// <param name="key">Key to fetch</param>
        /// <param name="value">Value read from the key</param>
        /// <returns>true if a value was found, else returns false and value is NULL</returns>
        public bool TryGetValue(string key, out string value)
        {
            // This returns false if no value, but does NOT throw an exception
            return _values.TryGetValue(key, out value);
        }
    }
}
