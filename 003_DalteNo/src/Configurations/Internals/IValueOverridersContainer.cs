using System.Collections.Generic;

using DalteNo.Configurations.Internals.ValueOverriders;

namespace DalteNo.Configurations.Internals
{
    /// <summary>
    /// Use case: apply hardcoded overrides to configuration
    /// </summary>
    public interface IValueOverridersContainer
    {
        /// <summary>
        /// Returns overriders that are applied on top of provider results. Each one receives both
        /// the request and the response.
        /// </summary>
        ICollection<IValueOverrider> GetOverrides();
    }
}
