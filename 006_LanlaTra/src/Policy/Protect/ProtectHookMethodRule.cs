using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Policy.Protect
{
    /// <summary>
    /// Always scoped and never enter-only; with HookAfter false the Source pointer is read before
    /// the target runs.
    /// </summary>
    public class ProtectHookMethodRule : ProtectRule
    {
        /// <summary>
        /// Gets or sets a value indicating whether processing rules occur before or after
        /// the targeted method executes, so that the processing rules can track output and return
        /// values.
        /// </summary>
        /// <value>
        /// <c>true</c> if post-execution processing rules should be executed;
        /// otherwise, pre-execution processing rules should be executed.
        /// </value>
        public bool HookAfter { get; set; } = false;

        /// <summary>
        /// Gets or sets the untrusted source data for dataflow tracking.
        /// </summary>
        /// <value>The untrusted source data for dataflow tracking.</value>
        public DataPointer Source { get; set; } = null;

        public override string ActionCategory => "ProtectHookMethodRule";

        /// <summary>
        /// Initializes a new instance of the <see cref="ProtectHookMethodRule"/> class.
        /// </summary>
        /// <param name="name">The name of the rule.</param>
        /// <param name="sig">Signature of the target to hook.</param>
        /// <param name="hookAfter">If set to <c>true</c> post-execution rules can be used with TrackOutput and TrackReturn.</param>
        /// <param name="target">Dataflow tracking source target to track for attacks.</param>
        /// <param name="inherit">If set to <c>true</c> subclass overrides of the target are matched by this rule.</param>
        public ProtectHookMethodRule(string name, string sig, bool hookAfter = false, DataPointer target = null, bool inherit = false)
            : base(name, sig, inherit, enterOnly: false, isScoped: true)
        {
            this.HookAfter = hookAfter;
            this.Source = target;
        }
    }
}
