/*
 * Bundles a configuration request with its response, the value provider, a formatted value and a
 * Resolved flag; ToString shows only the request and that flag.
 */
using DalteNo.Configurations.ValueProviders;

namespace DalteNo.Configurations.Models
{
    public class ConfigurationResult
    {
        public ConfigurationRequest Request { get; set; }
        public ConfigurationResponse Response { get; set; }
        public IValueProvider Provider { get; set; }
        public object FormattedValue { get; set; }
        public bool Resolved { get; set; }

        public override string ToString()
        {
            return $"{Request}, Resolved: {Resolved}";
        }
    }
}
