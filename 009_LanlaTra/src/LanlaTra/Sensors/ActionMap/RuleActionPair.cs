/*
 * Pairs a policy rule with the data-flow action run for it; each new pair starts with a no-op
 * action until a real one is assigned.
 */
using DalteNo.Policy;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Sensors.ActionMap
{
    /// <summary>
    /// Object to pair a rule with the assigned dynamic method
    /// </summary>
    public class RuleActionPair
    {
        private readonly Rule rule;
        /// <summary>
        /// Static, so every pair shares this single no-op instance.
        /// </summary>
        private static readonly DoNothingAction donothingAction = new DoNothingAction();

        private IDataFlowAction dynamicMethod;

        public RuleActionPair(Rule rule)
        {
            this.rule = rule;
            Action = donothingAction;
        }

        public Rule Rule => rule;

        public IDataFlowAction Action
        {
            get => dynamicMethod;
            set => dynamicMethod = value;
        }
    }
}
