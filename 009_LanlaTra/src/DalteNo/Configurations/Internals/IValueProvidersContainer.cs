using System.Collections.Generic;
using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.Internals
{
    /// <summary>
    /// Container holding Value Providers.
    /// </summary>
    public interface IValueProvidersContainer
    {
        /// <summary>
        /// Get the collection of registered providers.
        /// </summary>
        /// <returns>return the collection of providers.</returns>
        ICollection<IValueProvider> GetOrderedProviders();
    }
}
