using System.Collections.Generic;
using LanlaTra.Policy.Protect;

namespace LanlaTra.Policy
{
    public class AgentPolicy
    {
        /// <summary>
        /// This is part of the contract between the Agent and Sensors, do not rename.
        /// </summary>
        public List<Rule> SigRules { get; set; }

        /// <summary>
        /// This is part of the contract between the Agent and Sensors, do not rename.
        /// </summary>
        public List<ProtectRule> ProtectRules { get; set; }

        public AgentPolicy()
        {
            SigRules = new List<Rule>();
            ProtectRules = new List<ProtectRule>();
        }

        internal AgentPolicy(List<Rule> rules, List<ProtectRule> protectRules)
        {
            SigRules = rules;
            ProtectRules = protectRules;
        }

        public AgentPolicy Copy()
        {
            var rules = new List<Rule>();
            rules.AddRange(SigRules);
            var protectRules = new List<ProtectRule>();
            protectRules.AddRange(ProtectRules);
            return new AgentPolicy(rules, protectRules);
        }

        /// <summary>
        /// Get the agent policy as an instrumentation XML string.
        /// </summary>
        /// <returns>The agent policy serialized as instrumentation XML.</returns>
        public string GetInstrumentationXml()
        {
            return InstrumentationXmlGenerator.GetInstrumentationXml(SigRules, ProtectRules);
        }
    }
}
