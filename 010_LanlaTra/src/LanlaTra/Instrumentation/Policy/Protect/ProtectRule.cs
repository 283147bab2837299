/*
 * Base for all protect rules. It fixes the rule type to RuleType.Protect and passes constant false
 * and null values for the other base arguments, so subclasses supply only the name, signature,
 * inheritance, scoping, transform and condition.
 */
namespace LanlaTra.Instrumentation.Policy.Protect
{
    public abstract class ProtectRule : Rule
    {
        protected ProtectRule(
            string name,
            string sig,
            bool inherit,
            bool isScoped,
            string transform,
            string onlyIf) : base(
            name,
            sig,
            RuleType.Protect,
            isScoped,
            transform,
            inherit,
            false,
            null,
            onlyIf,
            null)
        {
        }
    }
}
