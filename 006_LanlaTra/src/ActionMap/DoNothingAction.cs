/*
 * Implements a data flow action whose Execute leaves the context unchanged.
 */
using LanlaTra.DataFlow;

namespace LanlaTra.ActionMap
{
    public class DoNothingAction : IDataFlowAction
    {
        public void Execute(ref DataFlowContext context)
        {
            // Intentional no operation.
        }
    }
}
