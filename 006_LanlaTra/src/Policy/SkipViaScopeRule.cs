/*
 * An assessment rule that adds nothing to Rule except its own action category name.
 */
namespace LanlaTra.Policy
{
    public class SkipViaScopeRule : Rule
    {
        public SkipViaScopeRule(string name, string sig)
            : base(name, sig, RuleType.Assessment)
        {
        }

        public override string ActionCategory => "SkipViaScopeRule";
    }
}
