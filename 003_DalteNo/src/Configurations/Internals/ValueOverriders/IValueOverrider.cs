/*
 * Applies overrides to a configuration response, given the request it answers; returns nothing.
 */
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.ValueOverriders
{
    public interface IValueOverrider
    {
        void ApplyOverrides(ConfigurationRequest request, ConfigurationResponse response);
    }
}
