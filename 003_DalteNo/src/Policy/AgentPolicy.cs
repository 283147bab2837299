/*
 * Holds two rule lists, signature rules and protect rules, and passes both to PolicyGenerator to
 * produce either the policy XML or the instrumentation XML.
 */
using System.Collections.Generic;
using DalteNo.Policy.Protect;

namespace DalteNo.Policy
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

        /// <summary>
        /// Stores the given lists themselves rather than copies, so Copy relies on passing in
        /// freshly built lists.
        /// </summary>
        internal AgentPolicy(List<Rule> rules, List<ProtectRule> protectRules)
        {
            SigRules = rules;
            ProtectRules = protectRules;
        }

        public string GetXml()
        {
            var xml = PolicyGenerator.GetXmlFromRules(SigRules, ProtectRules);
            return xml;
        }

        /// <summary>
        /// Builds new lists holding the same elements, so adding or removing rules on the copy
        /// leaves this policy's lists untouched.
        /// </summary>
        public AgentPolicy Copy()
        {
            var newSigRules = new List<Rule>();
            newSigRules.AddRange(SigRules);

            var newProtectRules = new List<ProtectRule>();
            newProtectRules.AddRange(ProtectRules);

            return new AgentPolicy(newSigRules, newProtectRules);
        }

        public string GetInstrumentationXml()
        {
            string xml = PolicyGenerator.GetInstrumentationXml(SigRules, ProtectRules);

            return xml;
        }

    }
}
