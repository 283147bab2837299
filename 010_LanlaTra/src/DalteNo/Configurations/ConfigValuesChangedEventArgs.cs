/*
 * Event data listing the configuration keys whose values changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Configurations
{
    public class ConfigValuesChangedEventArgs : EventArgs
    {
        public List<string> ChangedValueKeys { get; }
        public ConfigValuesChangedEventArgs(List<string> changedValueKeys)
        {
            ChangedValueKeys = changedValueKeys;
        }

        public bool ChangedContainsAny(params string[] keys)
        {
            // Matches keys with case-sensitive string equality; passing no keys returns false.
            return keys.Any(ChangedValueKeys.Contains);
        }
    }
}
