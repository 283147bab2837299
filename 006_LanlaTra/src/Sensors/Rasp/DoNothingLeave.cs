/*
 * Leave handler that ignores the event, used as a placeholder slot.
 */
namespace LanlaTra.Sensors.Rasp
{
    public class DoNothingLeave : IRaspAfterEventHandler
    {
        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
        }
    }
}
