/*
 * Supplies the collection of value providers, in the order the method name promises.
 */
using System.Collections.Generic;

using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.Internals
{
    public interface IValueProvidersContainer
    {
        ICollection<IValueProvider> GetOrderedProviders();
    }
}
