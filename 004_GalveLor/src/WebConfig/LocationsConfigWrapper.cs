/*
 * Turns a ConfigurationLocationCollection into LocationWrapper objects. Count and GetEnumerator
 * are virtual, so tests can replace them.
 */
using System.Collections.Generic;
using System.Configuration;

namespace GalveLor.WebConfig
{
    public class LocationsConfigWrapper
    {
        private ConfigurationLocationCollection configurationLocationCollection;

        public LocationsConfigWrapper() {} //Empty Constructor is for Unit tests

        public LocationsConfigWrapper(ConfigurationLocationCollection configurationLocationCollection)
        {
            this.configurationLocationCollection = configurationLocationCollection;
        }

        public virtual int Count => configurationLocationCollection.Count;

        /// <summary>
        /// foreach uses this public GetEnumerator method. The whole collection is wrapped into a
        /// list up front, so each enumeration builds new wrappers.
        /// </summary>
        public virtual IEnumerator<LocationWrapper> GetEnumerator()
        {
            var locationWrappers = new List<LocationWrapper>();
            foreach (ConfigurationLocation loc in configurationLocationCollection)
            {
                locationWrappers.Add(new LocationWrapper(loc));
            }
            return locationWrappers.GetEnumerator();
        }
    }
}
