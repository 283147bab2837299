namespace LanlaTra.Product.Protect.MethodEventHandlers
{
    /// <summary>
    /// Handles the leave of a hooked method: its instance, parameters and returned object.
    /// </summary>
    public interface IProtectAfterEventHandler
    {
        void HandleEvent(object thisObject, object[] parameters, object retObject);
    }
}
