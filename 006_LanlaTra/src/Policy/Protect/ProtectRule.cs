namespace LanlaTra.Policy.Protect
{
    /// <summary>
    /// Base class for protect telrario rules.
    /// </summary>
    public abstract class ProtectRule : Rule
    {
        /// <summary>
        /// Every protect rule is typed as Protect, which lets ApplyConfigurationToPolicy remove all
        /// of them together through ProtectRules.
        /// </summary>
        protected ProtectRule(string name, string sig, bool inherit, bool enterOnly, bool isScoped)
            : base(name, sig, RuleType.Protect, enterOnly, isScoped, inherit)
        {
        }
    }
}
