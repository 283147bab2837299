/*
 * No-op enter and leave hooks that satisfy the handler interfaces but leave the context, arguments
 * and return value untouched.
 */
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.MethodEventHandlers
{
    public class DoNothingEnter : IMethodEnter
    {
        public void Enter(ref DataFlowContext context)
        {
        }
    }

    public class DoNothingLeave : IProtectAfterEventHandler
    {
        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
        }
    }
}
