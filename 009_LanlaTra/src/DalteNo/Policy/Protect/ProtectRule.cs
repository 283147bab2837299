/*
 * Defines a protect-category rule: a method signature plus three settings. These say whether a
 * protect hook is added under assess, whether the hook runs after the call, and give an optional
 * DataPointer; the constructor sets all three.
 */
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Protect
{
    public class ProtectRule : Rule
    {
        private bool addProtectHookUnderAssess;
        private bool hookAfter;
        private DataPointer target;

        public bool AddProtectHookUnderAssess
        {
            get { return addProtectHookUnderAssess; }
            set{ addProtectHookUnderAssess = value; }
        }

        public bool HookAfter
        {
            get { return hookAfter; }
            set { hookAfter = value; }
        }

        /// <summary>
        /// Reads and writes the target field; the constructor's target argument lands here through
        /// this setter.
        /// </summary>
        public DataPointer Source
        {
            get { return target; }
            set { target = value; }
        }

        public ProtectRule(string name, string sig, bool addProtectHookUnderAssess = true, bool hookAfter = false, DataPointer target = null, bool inherit = false)
            : base(name, sig, RuleType.Protect, false, true, inherit)
        {
            AddProtectHookUnderAssess = addProtectHookUnderAssess;
            HookAfter = hookAfter;
            Source = target;
        }
    }
}
