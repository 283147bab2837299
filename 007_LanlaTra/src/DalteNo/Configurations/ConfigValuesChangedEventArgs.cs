using System;
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Configurations
{
    /// <summary>
    /// This class is created when the configuration system detects a change in one or more configuration setting values.
    /// It has a list of the keys for all configuration settings that changed. It is passed to any event handlers subscribed 
    /// to this event.
    /// </summary>
    public class ConfigValuesChangedEventArgs : EventArgs
    {

        /// <summary>
        /// This method initializes the list of changed keys to the list passed in from the code that detects a configuration change.
        /// </summary>
        /// <param name="changedValueKeys"></param>
        public ConfigValuesChangedEventArgs(List<string> changedValueKeys)
        {
            // The list is stored as given, not copied, so changes made by the caller later are
            // visible to handlers.
            ChangedValueKeys = changedValueKeys;
        }

        /// <summary>
        /// This method gets the list of changed keys that were passed in by requesting code when this object is created.
        /// </summary>
        public List<string> ChangedValueKeys { get; }

        /// <summary>
        /// This method checks if any keys that were changed matches any of the keys passed in.
        /// </summary>
        /// <param name="keys"></param>
        /// <returns>true if any changed keys match the passed in keys.</returns>
        public bool ChangedContainsAny(params string[] keys)
        {
            // Returns false when no keys are passed, and a null list of changed keys would throw
            // here.
            return keys.Any((key) => ChangedValueKeys.Contains(key));
        }

    }
}
