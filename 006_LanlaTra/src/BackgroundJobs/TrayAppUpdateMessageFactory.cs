/*
 * Builds a tray-app update message from the current application and server info and a request
 * count supplied by the caller.
 */
using DalteNo.SensorsMessages;
using LanlaTra.Platform;

namespace LanlaTra.BackgroundJobs
{
	public class TrayAppUpdateMessageFactory : ITrayAppUpdateMessageFactory
	{
		private readonly ISensorsEnvironment _sensorsEnvironment;

		public TrayAppUpdateMessageFactory(ISensorsEnvironment sensorsEnvironment)
		{
			_sensorsEnvironment = sensorsEnvironment;
		}

		public TrayAppUpdate Create(int requestCount)
		{
			// Values are read again on each call, so every message is a fresh snapshot of the
			// environment's current status.
			return new TrayAppUpdate
			{
				AppName = _sensorsEnvironment.AppInfo.AppName,
				AppPath = _sensorsEnvironment.AppInfo.PhysicalPath,
				AppStatus = _sensorsEnvironment.AppInfo.Status,
				ServerPath = _sensorsEnvironment.ServerInfo.ServerPath,
				TotalRequests = requestCount
			};
		}
	}
}
