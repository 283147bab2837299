using DalteNo.SensorsMessages;

namespace LanlaTra.Tray
{
    /// <summary>
    /// Builds the update sent to the tray service from the application's current state.
    /// </summary>
    public interface ITrayAppUpdateMessageFactory
    {
        TrayAppUpdate Create(int requestCount);
    }
}
