/*
 * Protect rule that applies SkipAnalysisViaProtectScopeTransform to a method signature.
 * Inheritance and scoping are both passed as false, unlike ProtectHookMethodRule, which is always
 * scoped.
 */
namespace LanlaTra.Instrumentation.Policy.Protect
{
    public class ProtectSkipAnalysisViaScopeRule : ProtectRule
    {
        public override string ActionCategory
        {
            get
            {
                return "ProtectSkipAnalysisViaScopeRule";
            }
        }

        public ProtectSkipAnalysisViaScopeRule(string name, string sig, string onlyIf = null)
            : base(
                name,
                sig,
                false,
                false,
                "SkipAnalysisViaProtectScopeTransform",
                onlyIf)
        {
        }
    }
}
