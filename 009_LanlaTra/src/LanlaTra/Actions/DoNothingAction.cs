/*
 * Data-flow action that leaves the passed context untouched; RuleActionPair uses one shared
 * instance as its default action.
 */
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Actions
{
    public class DoNothingAction : IDataFlowAction
    {
        public void Execute(ref DataFlowContext context)
        {
            // do nothing
        }
    }
}
