using System.Collections.Generic;
using DalteNo.Policy.Protect;

namespace DalteNo.Policy
{
    public class AgentPolicy
    {
        // The policy is needed for two things:
        //   know which methods should be instrumented and where... and
        //   know what the sensor should do when certain events are encountered
        public List<Rule> SigRules { get; set; }
        public List<ProtectRule> ProtectRules { get; set; }

        /// <summary>
        /// Starts with empty lists so callers can add rules without null checks.
        /// </summary>
        public AgentPolicy()
        {
            SigRules = new List<Rule>();
            ProtectRules = new List<ProtectRule>();
        }

        /// <summary>
        /// Takes the lists as given. Later changes to them are seen by this policy.
        /// </summary>
        internal AgentPolicy(List<Rule> rules, List<ProtectRule> protectRules)
        {
            SigRules = rules;
            ProtectRules = protectRules;
        }

        public string GetXml()
        {
            return PolicyGenerator.GetXmlFromRules(SigRules, ProtectRules);
        }

        /// <summary>
        /// Copies the lists but not the rules, so both policies share the same rule objects and
        /// their Enabled flags.
        /// </summary>
        public AgentPolicy Copy()
        {
            var sigClone = new List<Rule>();
            sigClone.AddRange(SigRules);
            var protectClone = new List<ProtectRule>();
            protectClone.AddRange(ProtectRules);
            return new AgentPolicy(sigClone, protectClone);
        }

        public string GetInstrumentationXml()
        {
            return PolicyGenerator.GetInstrumentationXml(SigRules, ProtectRules);
        }
    }
}
