/*
 * Carries the keys whose config values changed, and optional Features, to handlers; Config
 * forwards the cache's instance to its own ConfigChanged subscribers unchanged.
 */
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace DalteNo.CommonConfig
{
    public class ConfigValuesChangedEventArgs : EventArgs
    {
        public List<String> ChangedValueKeys { get; private set; }
        public Features Features { get; private set; }

        public ConfigValuesChangedEventArgs(List<String> changedValueKeys, Features features = null)
        {
            this.ChangedValueKeys = changedValueKeys;
            this.Features = features;
        }
    }
}
