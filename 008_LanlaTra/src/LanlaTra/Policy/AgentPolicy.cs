using System.Collections.Generic;
using LanlaTra.Policy.Protect;

namespace LanlaTra.Policy
{
    /// <summary>
    /// Represents a policy consisting of assess and protect rules
    /// </summary>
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
		/// The lists are taken as given, not copied, so a policy built this way shares them with
		/// its caller.
		/// </summary>
		internal AgentPolicy(List<Rule> rules, List<ProtectRule> protectRules)
        {
            SigRules = rules;
            ProtectRules = protectRules;
        }

        /// <summary>
        /// Creates a copy of this instance with new rule lists.
        /// </summary>
        /// <returns>A copy of this instance.</returns>
        public AgentPolicy Copy()
        {
            var rules = new List<Rule>();
            // The copy is shallow: the new lists hold the same rule objects, so changing a rule
            // affects both policies.
            rules.AddRange(SigRules);

		    var protectRules = new List<ProtectRule>();
		    protectRules.AddRange(ProtectRules);

		    return new AgentPolicy(rules, protectRules);
        }

        /// <summary>
        /// Returns the instrumentation XML.
        /// </summary>
        /// <returns>instrumentation XML</returns>
        public string GetInstrumentationXml()
        {
            // The XML is regenerated on every call, so it reflects later changes to either list.
            return InstrumentationXmlGenerator.GetInstrumentationXml(SigRules, ProtectRules);
        }
    }
}
