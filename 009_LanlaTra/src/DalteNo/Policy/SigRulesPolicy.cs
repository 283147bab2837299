/*
 * Groups signature rules with disabled signature and trigger names. All three lists start empty,
 * and their setters are private, so callers can change the contents but cannot swap the lists
 * themselves.
 */
using System.Collections.Generic;

namespace DalteNo.Policy
{
    public class SigRulesPolicy
    {
        public List<Rule> SigRules { get; private set; }
        public List<string> DisabledSigs { get; private set; }
        public List<string> DisabledTriggers { get; private set; }

        public SigRulesPolicy()
        {
            SigRules = new List<Rule>();
            DisabledSigs = new List<string>();
            DisabledTriggers = new List<string>();
        }

    }
}
