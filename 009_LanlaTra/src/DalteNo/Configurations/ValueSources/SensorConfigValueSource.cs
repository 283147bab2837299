using DalteNo.CommonConfig.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Configurations.ValueSources
{

    /// <summary>
    /// Contains a dictionary of settings created by merging common sources.
    /// </summary>
    public class SensorConfigValueSource : ValueSource
    {
        /// <summary>
        /// Gets the underlying value collection.
        /// </summary>
        private readonly IDictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// The source starts empty, so lookups fail until UpdateConfig is called.
        /// </summary>
        public SensorConfigValueSource()
        {
        }

        /// <summary>
        /// Overwrite all current values with values from a new dictionary.
        /// </summary>
        /// <param name="values">A dictionary of setting values.</param>
        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            // Keys are merged into the store, and keys missing from the new dictionary keep their
            // old values.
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

            // Raise the event that the source has changed.
            this.OnSourceChanged();
        }

        public bool TryGetValue(string key, out string value)
        {
            return _values.TryGetValue(key, out value);
        }

    }
}
