/*
 * Holds the value overriders handed to the constructor and returns that same collection, so
 * changes made to the caller's list show through.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.ValueOverriders;

namespace DalteNo.Configurations.Internals
{
    public class ValueOverridersContainer : IValueOverridersContainer
    {
        private readonly ICollection<IValueOverrider> _valueOverriders;

        public ValueOverridersContainer(IList<IValueOverrider> overriders)
        {
            _valueOverriders = overriders;
        }

        public ICollection<IValueOverrider> GetOverrides()
        {
            return _valueOverriders;
        }
    }
}
