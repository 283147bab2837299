/*
 * Wraps one configuration location so its settings open as a WebConfigWrapper tagged with the
 * given virtual path and the location's own Path.
 */
using System.Configuration;
namespace GalveLor.WebConfig
{
    public class LocationWrapper
    {
        private ConfigurationLocation _location;
        public LocationWrapper() { }
        public LocationWrapper(ConfigurationLocation loc)
        {
            _location = loc;
        }
        public virtual WebConfigWrapper GetConfiguration(string virtualPath)
        {
            return new WebConfigWrapper(_location.OpenConfiguration(), virtualPath, _location.Path);
        }
    }
}
