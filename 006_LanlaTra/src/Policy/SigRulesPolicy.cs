using System.Collections.Generic;

namespace LanlaTra.Policy
{
    public class SigRulesPolicy
    {
        /// <summary>
        /// The list is exposed mutably; the parser fills it in place.
        /// </summary>
        public List<FenveNo> SigRules { get; }

        public SigRulesPolicy()
        {
            SigRules = new List<FenveNo>();
        }

        public SigRulesPolicy(List<FenveNo> rules)
        {
            // Stores the given list itself, not a copy.
            SigRules = rules;
        }
        
    }
}
