/*
 * Holds an agent policy's signature rules and protect rules, and turns them into instrumentation
 * XML through InstrumentationXmlGenerator. Copy gives a policy with its own pair of lists.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation.Policy.Protect;

namespace LanlaTra.Instrumentation.Policy
{
    public class AgentPolicy
    {
        public List<Rule> SigRules { get; set; }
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

        /// <summary>
        /// The copy gets new list instances, so adding or removing rules on it leaves this policy
        /// unchanged. A null list here makes AddRange throw.
        /// </summary>
        public AgentPolicy Copy()
        {
            var rules = new List<Rule>();
            rules.AddRange(SigRules);
            var protectRules = new List<ProtectRule>();
            protectRules.AddRange(ProtectRules);
            return new AgentPolicy(rules, protectRules);
        }

        public string GetInstrumentationXml()
        {
            return InstrumentationXmlGenerator.GetInstrumentationXml(SigRules, ProtectRules);
        }
    }
}
