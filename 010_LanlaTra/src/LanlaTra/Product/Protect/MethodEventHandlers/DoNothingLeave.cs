/*
 * After-event handler that ignores the call's target, arguments and return value.
 */
namespace LanlaTra.Product.Protect.MethodEventHandlers
{
    public class DoNothingLeave : IProtectAfterEventHandler
    {
        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
        }
    }
}
