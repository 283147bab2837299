/*
 * Sends application update messages to the tray app, and only when the agent runs with the
 * service.
 */
using DalteNo.Utilities;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.Utilities;

namespace LanlaTra.Startup
{
	public class TrayUpdater : ITrayUpdater
	{
		readonly bool _isRunningWithService;
		readonly ITrayAppUpdateMessageFactory _trayAppUpdateMessageFactory;
		readonly ITrayMessageClient _trayMessageClient;

		public TrayUpdater(
			IRuntimeUtil runtimeUtil,
			ITrayAppUpdateMessageFactory trayAppUpdateMessageFactory,
			ITrayMessageClient trayMessageClient)
		{
			// Checked once, at construction; later changes in the runtime are not seen by this
			// instance.
			_isRunningWithService = runtimeUtil.IsRunningWithService();
			_trayAppUpdateMessageFactory = trayAppUpdateMessageFactory;
			_trayMessageClient = trayMessageClient;
		}

		public void SendUpdate(int requestCount)
		{
			if (!_isRunningWithService)
			{
				return;
			}

			// The request count goes into the factory unchanged; SensorsInitializer passes zero at
			// startup.
			var message = _trayAppUpdateMessageFactory.Create(requestCount);
			_trayMessageClient.SendAppUpdate(message);
		}
	}
}
