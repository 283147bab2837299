/*
 * Assessment-type Rule built from skip-via-scope entries, adding no members.
 */
namespace DalteNo.Policy {
    public class SkipViaScopeRule : Rule {
        public SkipViaScopeRule(string name, string sig, int actionId) : base(name, sig, RuleType.Assessment, actionId) {
        }
    }
}
