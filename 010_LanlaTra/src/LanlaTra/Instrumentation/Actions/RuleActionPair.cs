using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.Instrumentation.Actions {

    /// <summary>
    /// RuleActionPair is a container for a DataFlowAction and the Rule that generated it.
    /// </summary>
    public class RuleActionPair {

        /// <summary>
        /// Rule that generated the action.
        /// </summary>
        public Rule Rule { get; }

        /// <summary>
        /// Returns the stored action, or `DoNothingAction` if no action has been set
        /// </summary>
        public IDataflowAction Action { get; set; } = DoNothingAction.Shared;

        /// <summary>
        /// The Action starts as the shared DoNothingAction, so every rule has a non-null action
        /// even if no creator produced one.
        /// </summary>
        public RuleActionPair(Rule rule) {

            Rule = rule;
        }
    }
}
