/*
 * Handler run on method entry, given the data-flow context by reference.
 */
using LanlaTra.DataFlow;

namespace LanlaTra.Sensors.Rasp.MethodEventHandlers
{
    public interface IMethodEnter
    {
        void Enter(ref DataFlowContext context);
    }
}
