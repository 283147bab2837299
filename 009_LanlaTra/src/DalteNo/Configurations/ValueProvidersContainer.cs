/*
 * Holds value providers sorted once by ascending Order.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.ValueProviders;

namespace DalteNo.Configurations
{
	public class ValueProvidersContainer : IValueProvidersContainer
	{
		private readonly ICollection<IValueProvider> _providers;

		public ValueProvidersContainer(IList<IValueProvider> providers)
		{
			// The sorted copy is built at construction; OrderBy is stable, so providers with equal
			// Order keep their input order.
			_providers = providers.OrderBy(p => p.Order).ToList();
		}

		public ICollection<IValueProvider> GetOrderedProviders()
		{
			return _providers;
		}
	}
}
