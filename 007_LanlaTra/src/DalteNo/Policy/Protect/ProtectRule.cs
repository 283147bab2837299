/*
 * Defines a Protect-type rule: a named method signature, flags for adding a protect hook under
 * assess and for hooking after the call, and an optional data pointer stored as Source from the
 * constructor's target argument.
 */
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Protect
{
    public class ProtectRule : Rule
    {
        public bool AddProtectHookUnderAssess { get; set; }
        public bool HookAfter { get; set; }
        public DataPointer Source { get; set; }

        public ProtectRule(string name, string sig, bool addProtectHookUnderAssess = true, bool hookAfter = false, DataPointer target = null, bool inherit = false) : base(name, sig, RuleType.Protect, false, true, inherit, -1)
        {
            AddProtectHookUnderAssess = addProtectHookUnderAssess;
            HookAfter = hookAfter;
            Source = target;
        }
    }
}
