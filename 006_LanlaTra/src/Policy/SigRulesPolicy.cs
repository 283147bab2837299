/*
 * Holds the flat list of rules parsed from a policy; the list constructor keeps the caller's list
 * rather than copying it.
 */
using System.Collections.Generic;

namespace LanlaTra.Policy
{
    public class SigRulesPolicy
    {
        public List<Rule> SigRules { get; }

        public SigRulesPolicy()
        {
            SigRules = new List<Rule>();
        }

        public SigRulesPolicy(List<Rule> rules)
        {
            SigRules = rules;
        }
        
    }
}
