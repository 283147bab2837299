/*
 * Describes one method signature to hook for protection, with flags for adding the hook under
 * assess, hooking after the call, and which data pointer to inspect.
 */
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Protect
{
    public class ProtectRule : Rule
    {
        public bool AddProtectHookUnderAssess { get; set; }
        public bool HookAfter { get; set; }
        public DataPointer Source { get; set; }

        public ProtectRule(string name, string sig, bool addProtectHookUnderAssess = true, bool hookAfter = false, DataPointer target = null, bool inherit = false) 
            : base(name, sig, RuleType.Protect, false, true, inherit) 
        {
            AddProtectHookUnderAssess = addProtectHookUnderAssess;
            HookAfter = hookAfter;
            // The constructor's target argument is stored as Source.
            Source = target;
        }
    }
}
