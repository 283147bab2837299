/*
 * An assessment rule from a skip-via-scope entry that holds only a name, signature and action id.
 */
namespace DalteNo.Policy
{
    public class SkipViaScopeRule : Rule
    {
        public SkipViaScopeRule(string name, string sig, int actionId) : base(name, sig, RuleType.Assessment, actionId)
        {
        }
    }
}
