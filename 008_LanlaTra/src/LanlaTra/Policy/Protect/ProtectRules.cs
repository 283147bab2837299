/*
 * Defines protect-type rules: an abstract base that fixes the rule type to Protect, a scoped
 * method-hook rule whose transform depends on hooking after the call, and an unscoped,
 * non-inherited rule that skips analysis via a protect scope.
 */
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Policy.Protect
{
    public abstract class ProtectRule : Rule
	{
		protected ProtectRule(string name, string sig, bool inherit, bool isScoped, string transform, string onlyIf)
			: base(name, sig, RuleType.Protect, isScoped, transform, inherit, false, null, onlyIf)
		{
		}
	}

	public class ProtectHookMethodRule : ProtectRule
	{
		public bool HookAfter { get; set; }

		public new DataPointer Source { get; set; }

		public override string ActionCategory => "ProtectHookMethodRule";

		public ProtectHookMethodRule (
			string name, string sig, bool hookAfter = false, DataPointer target = null, bool inherit = true, string onlyIf = null) :
			base(name, sig, inherit, true, hookAfter
					? "ProtectWithReturnCodeTransform"
					: "ProtectCodeTransform", onlyIf)
		{
			HookAfter = hookAfter;
			Source = target;
		}
	}

    public class ProtectSkipAnalysisViaScopeRule : ProtectRule
	{
		public override string ActionCategory => "ProtectSkipAnalysisViaScopeRule";

		public ProtectSkipAnalysisViaScopeRule (
			string name, string sig, string onlyIf = null) :
			base(name, sig, false, false, "SkipAnalysisViaProtectScopeTransform", onlyIf)
		{
		}
    }
}
