using DalteNo.SensorsMessages;

namespace LanlaTra.Tray
{
    /// <summary>
    /// Sends application updates to the tray service running beside the agent.
    /// </summary>
    public interface ITrayMessageClient
    {
        void SendAppUpdate(TrayAppUpdate update);
    }
}
