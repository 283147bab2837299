using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueSources;

namespace DalteNo.Configurations.Internals.ValueProviders
{
    /// <summary>
    /// Wraps a value source and acts as a proxy to decide when and how a value is retrieved.
    /// </summary>
    public interface IValueProvider
    {
        /// <summary>
        /// Position of this provider in the lookup chain; the container sorts providers by this
        /// value.
        /// </summary>
        int Order { get; }

        /// <summary>
        /// Human-readable label for this provider, kept apart from the source it wraps.
        /// </summary>
        string FriendlyName { get; }

        /// <summary>
        /// The hierarchy that this provider inherits from.
        /// </summary>
        IValueSource Source { get; }

        /// <summary>
        /// Returns this provider's answer for the request. Whether it reads Source, and when, is
        /// left to the provider.
        /// </summary>
        ConfigurationResponse HandleRequest(ConfigurationRequest request);
    }
}
