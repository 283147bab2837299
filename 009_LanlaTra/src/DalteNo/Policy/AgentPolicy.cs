using DalteNo.Policy.Protect;
using System.Collections.Generic;

namespace DalteNo.Policy
{
    public class AgentPolicy
    {
        /// <summary>
        /// Both lists are set by every constructor, but the public setters allow null to be
        /// assigned later, which GetXml and Copy do not check for.
        /// </summary>
        public List<Rule> SigRules { get; set; }
        public List<ProtectRule> ProtectRules { get; set; }

        public AgentPolicy()
        {
            SigRules = new List<Rule>();
            ProtectRules = new List<ProtectRule>();
        }
        /// <summary>
        /// Uses the given lists as they are without copying them, so the caller must not keep
        /// changing them; Copy relies on this to hand over its new lists.
        /// </summary>
        internal AgentPolicy(List<Rule> rules, List<ProtectRule> protectRules)
        {
            SigRules = rules;
            ProtectRules = protectRules;
        }

        /// <summary>
        /// Returns the xml representation of the policy.
        /// </summary>
        /// <returns>Xml representation of the policy.</returns>
        public string GetXml()
        {
            return PolicyGenerator.GetXmlFromRules(this.SigRules, this.ProtectRules);
        }
        /// <summary>
        /// Returns a copy of the AgentPolicy.
        /// 
        /// Note: Currently does not make a full copy/clone, just a shallow copy. This is ok as long as 
        /// the containing class members (Rule, ProtectRule) are immutible.
        /// </summary>
        /// <returns>A copy of the current AgentPolicy.</returns>
        public AgentPolicy Copy()
        {
            List<Rule> rulesCopy = new List<Rule>();
            // AddRange copies only the references, so both policies share the same rule objects;
            // adding or removing rules on the copy leaves this policy's lists untouched.
            rulesCopy.AddRange(this.SigRules);
            List<ProtectRule> protectRulesCopy = new List<ProtectRule>();
            protectRulesCopy.AddRange(this.ProtectRules);
            return new AgentPolicy(rulesCopy, protectRulesCopy);
        }

        public string GetInstrumentationXml()
        {
            return PolicyGenerator.GetInstrumentationXml(this.SigRules, this.ProtectRules);
        }
    }
}
