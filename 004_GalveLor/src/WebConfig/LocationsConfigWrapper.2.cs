/*
 * Wraps a location collection so callers see LocationWrapper items, with Count read straight from
 * the underlying collection.
 */
using System.Collections.Generic;
using System.Configuration;
namespace GalveLor.WebConfig
{
    public class LocationsConfigWrapper
    {
        private ConfigurationLocationCollection _configurationLocationCollection;
        public LocationsConfigWrapper() { }
        public LocationsConfigWrapper(ConfigurationLocationCollection configurationLocationCollection)
        {
            _configurationLocationCollection = configurationLocationCollection;
        }
        public virtual int Count { get { return _configurationLocationCollection.Count; } }
        /// <summary>
        /// Builds a new list of wrappers on every call; this public GetEnumerator alone is enough
        /// for foreach, without implementing IEnumerable.
        /// </summary>
        public virtual IEnumerator<LocationWrapper> GetEnumerator()
        {
            var reconstructedList = new List<LocationWrapper>();
            foreach (ConfigurationLocation configurationLocation in _configurationLocationCollection)
            {
                reconstructedList.Add(new LocationWrapper(configurationLocation));
            }
            return reconstructedList.GetEnumerator();
        }
    }
}
