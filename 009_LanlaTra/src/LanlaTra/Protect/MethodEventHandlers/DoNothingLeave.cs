/*
 * After-call handler whose HandleEvent ignores the receiver, the arguments and the return value.
 */
namespace LanlaTra.Protect.MethodEventHandlers
{
    public class DoNothingLeave : IProtectAfterEventHandler
    {
        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // Intentionally empty
        }
    }
}
