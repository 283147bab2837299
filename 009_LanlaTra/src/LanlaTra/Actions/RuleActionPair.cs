using DalteNo.Policy;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Actions
{
    /// <summary>
    /// Contains a Rule and the information we need to act on the rule.
    /// </summary>
    public class RuleActionPair
    {
        /// <summary>
        /// One shared instance serves every pair, since the action holds no state.
        /// </summary>
        private static readonly DoNothingAction DoNothingData = new DoNothingAction();
        private readonly Rule _rule;
        private IDataFlowAction _actionData;

        public RuleActionPair(Rule rule)
        {
            _rule = rule;
            // Starts as the no-op so Action is non-null until a real action is assigned.
            Action = DoNothingData;
        }

        public Rule Rule => _rule;

        public IDataFlowAction Action { get => _actionData; set => _actionData = value; }
    }
}
