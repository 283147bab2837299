/*
 * Supplies an IDataFlowAction whose Execute leaves the context untouched.
 */
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Sensors.ActionMap
{
    public class DoNothingAction : IDataFlowAction
    {
        public void Execute(ref DataFlowContext context)
        {
        }
    }
}
