/*
 * Tray message client that accepts app updates and sends nothing anywhere.
 */
using DalteNo.SensorsMessages;

namespace LanlaTra.Tray
{
    public class NoOpTrayMessageClient : ITrayMessageClient
    {
        public void SendAppUpdate(TrayAppUpdate update)
        {
        }
    }
}
