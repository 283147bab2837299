/*
 * Keeps a cache of string settings that UpdateConfig merges into and TryGetValue reads. It raises
 * SourceChanged after every merge.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public class SensorConfigValueSource : ValueSource
    {
        /// <summary>
        /// Uses the default Dictionary comparer, so keys are matched case-sensitively.
        /// </summary>
        private readonly IDictionary<string, string> values = new Dictionary<string, string>();        

        public void UpdateConfig(IDictionary<string, string> values)
        {
            // Keys absent from the update keep their old values, and no key is ever removed.
            foreach (string key in values.Keys)
            {
                if (this.values.ContainsKey(key))
                {
                    this.values[key] = values[key];
                    continue;
                }

                this.values.Add(key, values[key]);
            }

            // Raised after every call, even when the update was empty or changed nothing.
            OnSourceChanged();
        }

        public override bool TryGetValue(string key, out string value)
        {
            return this.values.TryGetValue(key, out value);
        }
    }
}
