using System.Collections.Generic;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// Creating a SigRulesPolicy manages the list of Signature rules
    /// </summary>
    public class SigRulesPolicy
    {
        /// <summary>
        /// gets the sig rules
        /// </summary>
        public List<Rule> SigRules { get; }

        /// <summary>
        /// Creates an object to hold the sig rules
        /// </summary>
        public SigRulesPolicy()
        {
            // An empty list, so SigRules is never null when this constructor is used.
            SigRules = new List<Rule>();
        }

        /// <summary>
        /// Constructor to assign the rule policy
        /// </summary>
        /// <param name="rules">the sig rules to hold</param>
        public SigRulesPolicy(List<Rule> rules)
        {
            // The given list is held as is and not copied, so changes made by the caller show
            // through here; a null argument leaves SigRules null.
            SigRules = rules;
        }
    }
}
