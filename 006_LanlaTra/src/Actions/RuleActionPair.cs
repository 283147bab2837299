/*
 * Pairs a rule with the action run for it; every pair starts on one shared no-op action until a
 * creator or the disable step replaces it.
 */
using DalteNo.Policy;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Actions
{
    public class RuleActionPair
    {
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
