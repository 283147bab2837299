/*
 * Holds one trigger's kind, the attribute instance it came from, and that attribute's properties
 * as strings, which EntryPointFinder fills and the Service Bus connection provider reads.
 */
using System;
using System.Collections.Generic;

using JalveMex.Framework.AzureFunctions;

namespace LanlaTra.Framework.AzureFunctions
{
    public class TriggerInfo : ITriggerInfo
    {
        public JalveMex.Framework.AzureFunctions.AzureFunctionsTriggerType TriggerType { get; }
        public Attribute Attribute { get; }
        /// <summary>
        /// Keyed by attribute property name; as filled by EntryPointFinder, values are formatted
        /// text and empty rather than null.
        /// </summary>
        public IDictionary<string, string> Parameters { get; }

        public TriggerInfo(JalveMex.Framework.AzureFunctions.AzureFunctionsTriggerType triggerType, Attribute attribute, IDictionary<string, string> parameters)
        {
            TriggerType = triggerType;
            Attribute = attribute;
            Parameters = parameters;
        }
    }
}
