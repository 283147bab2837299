using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    /// <summary>
    /// Value provider which provides configuration value depending on source.
    /// </summary>
    public interface IValueProvider
    {
        /// <summary>
        /// Specifies the execution order for the providers when requesting the configuration.
        ///
        /// The order is ascending meaning that the first provider to be executed has the lower
        /// value order (has the priority).
        /// </summary>
        int Order { get; }

        /// <summary>
        /// Friendly name of the provider.
        /// </summary>
        string FriendlyName { get; }

        /// <summary>
        /// Source that the provider gets the value from.
        /// </summary>
        IValueSource Source { get; }

        /// <summary>
        /// Main method which will return configuration based on request.
        /// </summary>
        /// <param name="request">requested configuration</param>
        /// <returns>response containing either the requested configuration or null if not found.</returns>
        ConfigurationResponse HandleRequest(ConfigurationRequest request);
    }
}
