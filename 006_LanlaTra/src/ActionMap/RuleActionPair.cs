using DalteNo.Policy;
using LanlaTra.DataFlow;

namespace LanlaTra.ActionMap
{
    /// <summary>
    /// Stores a <see cref="Rule"/> with its associated <see cref="Action"/> which should be executed when the rule fires.
    /// </summary>
    public class RuleActionPair
    {
        /// <summary>
        /// One shared instance for all pairs; it is never disposed because every rule starts with
        /// it.
        /// </summary>
        private static readonly DoNothingAction DoNothingAction = new DoNothingAction();

        public RuleActionPair(Rule rule)
        {
            Rule = rule;
            Action = DoNothingAction;
        }

        public Rule Rule { get; }
        public IDataFlowAction Action { get; set; }
    }
}
