/*
 * Keeps value providers sorted ascending by Order and returns that sorted list.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Internals.ValueProviders;

namespace DalteNo.Configurations.Internals
{
    public class ValueProvidersContainer : IValueProvidersContainer
    {
        private readonly ICollection<IValueProvider> _providers;

        public ValueProvidersContainer(IList<IValueProvider> providers)
        {
            // Sorted once into a new list; OrderBy is stable, so providers with equal Order keep
            // their input order.
            _providers = providers.OrderBy(od => od.Order).ToList();
        }

        public ICollection<IValueProvider> GetOrderedProviders()
        {
            return _providers;
        }
    }
}
