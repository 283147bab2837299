using DalteNo.SensorsMessages;

namespace LanlaTra.Tray
{
    public class NoOpTrayMessageClient : ITrayMessageClient
    {
        public void SendAppUpdate(TrayAppUpdate update)
        {
            // Do nothing; we're not running with a service.
        }
    }
}
