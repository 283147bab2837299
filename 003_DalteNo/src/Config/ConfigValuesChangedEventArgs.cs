using System;
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Config
{
    /// <summary>
    /// Carries the keys that changed, plus the server feature set when the change came from one.
    /// </summary>
    public class ConfigValuesChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The changed keys
        /// </summary>
        public List<string> ChangedValueKeys { get; private set; }

        /// <summary>
        /// The features - currently this will only be available in the context of it coming from TS in a heartbeat.
        /// </summary>
        public TeamServerMessages.Features Features { get; private set; }

        /// <summary>
        /// The list is stored as given, not copied, so the caller must not change it afterwards.
        /// </summary>
        public ConfigValuesChangedEventArgs(List<string> changedValueKeys, TeamServerMessages.Features features = null)
        {
            this.ChangedValueKeys = changedValueKeys;
            // Null unless the caller supplies a feature set, so handlers must check before using
            // it.
            this.Features = features;
        }
    }
}
