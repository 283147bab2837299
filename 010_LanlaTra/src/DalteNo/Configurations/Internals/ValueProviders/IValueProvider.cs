using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    /// <summary>
    /// Order sets this provider's place among the others; HandleRequest may return null when the
    /// source has nothing for the request.
    /// </summary>
    public interface IValueProvider
    {
        int Order { get; }
        string FriendlyName { get; }
        string FriendlyMetadata { get; }
        IValueSource Source { get; }

        /// <summary>
        /// Provide configuration setting for this source.
        /// </summary>
        /// <param name="request">value keys and types we wish to retrieve from this source</param>
        /// <returns>handler to retrieve values for request or null</returns>
        /// <remarks>This method should be defensive around user updates</remarks>
        ConfigurationResponse HandleRequest(ConfigurationRequest request);

        /// <summary>
        /// For the requested keys, populate the `EffectiveConfigData.Settings` with the config key and the
        /// `ConfigSetting` value if this value provider has that key.
        /// </summary>
        void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys);
    }
}
