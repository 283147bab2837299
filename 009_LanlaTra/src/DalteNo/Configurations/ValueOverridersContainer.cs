/*
 * Holds the overriders passed in and returns that same collection, in the order given, without
 * sorting or copying.
 */
using System.Collections.Generic;
using DalteNo.Configurations.ValueOverriders;

namespace DalteNo.Configurations
{
	public class ValueOverridersContainer : IValueOverridersContainer
	{
		private readonly ICollection<IValueOverrider> _overriders;

		public ValueOverridersContainer(IList<IValueOverrider> overriders)
		{
			_overriders = overriders;
		}

		public ICollection<IValueOverrider> GetOverrides()
		{
			return _overriders;
		}
	}
}
