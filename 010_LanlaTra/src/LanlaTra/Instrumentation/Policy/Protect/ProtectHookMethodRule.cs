/*
 * Defines a protect rule that hooks one method by signature. It can carry a data pointer that
 * names which argument or return value the hook reads. The transform it is given decides
 * HookAfter, and that transform is passed to the base rule as its name string.
 */
namespace LanlaTra.Instrumentation.Policy.Protect
{
    public class ProtectHookMethodRule : ProtectRule
    {
        public bool HookAfter { get; }

        public DataPointer Source { get; }

        public override string ActionCategory
        {
            get
            {
                return "ProtectHookMethodRule";
            }
        }

        /// <summary>
        /// The transform defaults to ProtectCodeTransform and the target defaults to null. isScoped
        /// is always passed as true.
        /// </summary>
        public ProtectHookMethodRule(
            string name,
            string sig,
            ProtectTransform protectTransform = ProtectTransform.ProtectCodeTransform,
            DataPointer target = null,
            bool inherit = true,
            string onlyIf = null)
            : base(
                name,
                sig,
                inherit,
                true,
                protectTransform.ToString(),
                onlyIf)
        {
            // HookAfter is true only for the two return-based transforms, so the default
            // ProtectCodeTransform leaves it false.
            HookAfter = protectTransform == ProtectTransform.ProtectWithReturnCodeTransform ||
                        protectTransform == ProtectTransform.ProtectWithReturnValueTaskTransform;
            Source = target;
        }
    }
}
