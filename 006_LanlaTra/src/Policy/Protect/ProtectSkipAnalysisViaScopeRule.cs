/*
 * A protect rule that takes only a name and a signature, passing inherit, enterOnly and isScoped
 * all as false.
 */
namespace LanlaTra.Policy.Protect
{
    public class ProtectSkipAnalysisViaScopeRule : ProtectRule
    {
        public override string ActionCategory => "ProtectSkipAnalysisViaScopeRule";

        public ProtectSkipAnalysisViaScopeRule(string name, string sig)
            : base(name, sig, inherit: false, enterOnly: false, isScoped: false)
        {
        }
    }
}
