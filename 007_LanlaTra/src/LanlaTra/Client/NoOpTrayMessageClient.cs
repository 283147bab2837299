/*
 * Implements the tray message client by discarding every app update.
 */
using DalteNo.SensorsMessages;

namespace LanlaTra.Client
{
	public class NoOpTrayMessageClient : ITrayMessageClient
	{
		public void SendAppUpdate(TrayAppUpdate update)
		{
			// Do nothing.
		}
	}
}
