using System.Collections.Generic;
using DalteNo.Configurations.Internals.ValueOverriders;

namespace DalteNo.Configurations.Internals
{
    /// <summary>
    /// Container holding Value Overriders.
    /// </summary>
    public interface IValueOverridersContainer
    {

        /// <summary>
        /// Get the collection of registered overriders.
        /// </summary>
        /// <returns>return the collection of overriders.</returns>
        ICollection<IValueOverrider> GetOverrides();

    }
}
