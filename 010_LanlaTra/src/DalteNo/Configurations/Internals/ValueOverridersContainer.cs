/*
 * Holds the value overriders given at construction and hands back the same list on every call.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Internals.ValueOverriders;

namespace DalteNo.Configurations.Internals
{
    public class ValueOverridersContainer : IValueOverridersContainer
    {
        private readonly IReadOnlyCollection<IValueOverrider> _overriders;

        public ValueOverridersContainer(IEnumerable<IValueOverrider> overriders)
        {
            // Copying into a list keeps the returned collection fixed after construction.
            _overriders = overriders.ToList();
        }

        public IReadOnlyCollection<IValueOverrider> GetOverrides()
        {
            return _overriders;
        }
    }
}
