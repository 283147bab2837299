using System;
using ProtoBuf;

namespace DalteNo.Policy
{
    /// <summary>
    /// Type of rule
    /// </summary>
    public enum RuleType
    {
        /// <summary>
        /// Default value 0, meaning no type has been assigned; keep it first so default(RuleType)
        /// stays None.
        /// </summary>
        None,

        /// <summary>
        /// Rule that does only assessment
        /// </summary>
        Assessment,

        /// <summary>
        /// Rule that does only inventory
        /// </summary>
        Inventory,

        /// <summary>
        /// Rule that does protection
        /// </summary>
        Protect
    }
}
