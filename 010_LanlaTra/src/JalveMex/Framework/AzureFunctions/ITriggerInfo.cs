using System;
using System.Collections.Generic;

namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Trigger info is used to hold information about the trigger attribute in one place.
    /// That is information that is used for instrumentation and security.
    /// </summary>
    public interface ITriggerInfo
    {
        /// <summary>
        /// Trigger type enum. Identifies this as an entry point.
        /// </summary>
        AzureFunctionsTriggerType TriggerType { get; }

        /// <summary>
        /// Attribute instance that defines instrumentation and security information.
        /// </summary>
        Attribute Attribute { get; }

        /// <summary>
        /// Common parameters that map to all the various types of attributes that
        /// trigger the defined functions.
        /// Im order to get access to all params we must gather them here
        /// and let consumers grab the parameters they need.
        /// </summary>
        IDictionary<string, string> Parameters { get; }
    }
}
