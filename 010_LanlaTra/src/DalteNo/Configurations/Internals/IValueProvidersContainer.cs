/*
 * Supplies the value providers as a read-only list already put in order.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.Internals
{
    public interface IValueProvidersContainer
    {
        IReadOnlyList<IValueProvider> GetOrderedProviders();
    }
}
