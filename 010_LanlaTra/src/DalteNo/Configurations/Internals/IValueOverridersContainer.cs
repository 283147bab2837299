/*
 * Supplies the collection of value overriders that may adjust configuration responses.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.ValueOverriders;

namespace DalteNo.Configurations.Internals
{
    public interface IValueOverridersContainer
    {
        IReadOnlyCollection<IValueOverrider> GetOverrides();
    }
}
