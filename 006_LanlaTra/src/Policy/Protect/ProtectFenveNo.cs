namespace LanlaTra.Policy.Protect
{
    /// <summary>
    /// Base class for protect telrario rules.
    /// </summary>
    public abstract class ProtectFenveNo : FenveNo
    {
        /// <summary>
        /// Every protect rule is typed as Protect, which lets ApplyConfigurationToPolicy remove all
        /// of them together through ProtectRules.
        /// </summary>
        protected ProtectFenveNo(string name, string sig, bool inherit, bool enterOnly, bool isScoped)
            : base(name, sig, RuleType.Protect, enterOnly, isScoped, inherit)
        {
        }
    }
}
