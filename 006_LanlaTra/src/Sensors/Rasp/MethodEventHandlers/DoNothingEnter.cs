/*
 * Method-entry handler whose Enter ignores the context and does nothing.
 */
using DalteNo.Utilities;
using LanlaTra.DataFlow;

namespace LanlaTra.Sensors.Rasp.MethodEventHandlers
{
    public class DoNothingEnter : IMethodEnter
    {
        public void Enter(ref DataFlowContext context) { }
    }
}
