/*
 * Keeps the overrider list given at construction and returns that same collection reference from
 * every GetOverrides call, without copying or filtering it.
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
