using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.ValueOverriders
{
    /// <summary>
    /// Apply forced values on agent config.
    ///
    /// This is usually implemented when we need to have more
    /// fine grained control of the feature than store it in TS.
    /// Such behavior may come from environment that agent is
    /// being executed (e.g. if running on azure, disable feature X).
    /// </summary>
    public interface IValueOverrider
    {
        /// <summary>
        /// Apply overrides to provided configuration response.
        /// </summary>
        /// <param name="request">original configuration request</param>
        /// <param name="response">configuration response from providers</param>
        void ApplyOverrides(ConfigurationRequest request, ConfigurationResponse response);
    }
}
