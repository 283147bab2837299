using System.Collections.Generic;
using LanlaTra.Instrumentation.Policy.Protect;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// Holds the signature and protect rules used to generate the profiler's instrumentation XML.
    /// </summary>
    public class AgentPolicy
    {
        public List<FenveNo> SigRules { get; set; }
        public List<ProtectFenveNo> ProtectRules { get; set; }

        public AgentPolicy()
        {
            SigRules = new List<FenveNo>();
            ProtectRules = new List<ProtectFenveNo>();
        }

        internal AgentPolicy(List<FenveNo> rules, List<ProtectFenveNo> protectRules)
        {
            SigRules = rules;
            ProtectRules = protectRules;
        }

        /// <summary>
        /// Copies are shallow: the lists are new but the rule objects are shared with this policy.
        /// </summary>
        public AgentPolicy Copy()
        {
            var rules = new List<FenveNo>();
            rules.AddRange(SigRules);
            var protectRules = new List<ProtectFenveNo>();
            protectRules.AddRange(ProtectRules);
            return new AgentPolicy(rules, protectRules);
        }

        public string GetInstrumentationXml()
        {
            return InstrumentationXmlGenerator.GetInstrumentationXml(SigRules, ProtectRules);
        }
    }
}
