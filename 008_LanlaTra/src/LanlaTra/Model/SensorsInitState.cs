/*
 * Startup settings: an ignore-application flag, header checking (on by default) and an optional
 * rule-action map.
 */
using LanlaTra.Instrumentation.Actions;

namespace LanlaTra.Model {
	public class SensorsInitState {
		public bool ShouldIgnoreApplication { get; set; } = false;
		public bool IsHeaderCheckingEnabled { get; set; } = true;
		public RuleActionMap RuleActionMap { get; set; } = null;
	}
}
