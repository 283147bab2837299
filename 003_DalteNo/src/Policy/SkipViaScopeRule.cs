/*
 * Holds only what Rule stores, a name, a signature and an action id, as an assessment rule.
 */
namespace DalteNo.Policy
{
    public class SkipViaScopeRule : Rule
    {
        public SkipViaScopeRule(string name, string sig, int actionId)
            : base(name, sig, RuleType.Assessment, actionId)
        {
        }
    }
}
