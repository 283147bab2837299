/*
 * Carries the keys of changed configuration values, with an optional Features object that is null
 * unless one is passed, to handlers of a config-changed event.
 */
using DalteNo.TeamServerMessages;
using System;
using System.Collections.Generic;

namespace DalteNo.CommonConfig
{
    public class ConfigValuesChangedEventArgs : EventArgs
    {
        public List<string> ChangedValueKeys { get; private set; }

        public Features Features { get; private set;}

        public ConfigValuesChangedEventArgs(List<string> changedValueKeys, Features features = null)
        {
            ChangedValueKeys = changedValueKeys;
            Features = features;
        }
    }
}
