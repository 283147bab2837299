/*
 * Wraps one location entry so its settings can be opened as a WebConfigWrapper tagged with the
 * entry's path. Each GetConfiguration call opens the configuration again and returns a new
 * wrapper.
 */
using System.Configuration;

namespace GalveLor.WebConfig
{
    public class LocationWrapper
    {
        private ConfigurationLocation configurationLocation;

        public LocationWrapper() {} //Empty Constructor is for Unit tests

        public LocationWrapper(ConfigurationLocation loc)
        {
            configurationLocation = loc;
        }

        public virtual WebConfigWrapper GetConfiguration(string virtualPath)
        {
            return new WebConfigWrapper(
                configurationLocation.OpenConfiguration(),
                virtualPath,
                configurationLocation.Path
            );
        }
    }
}
