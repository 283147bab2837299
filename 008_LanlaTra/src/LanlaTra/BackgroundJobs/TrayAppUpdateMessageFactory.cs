/*
 * Builds tray update messages from the current application info plus a request count supplied by
 * the caller.
 */
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using LanlaTra.Platform;
using LanlaTra.Platform.Server;

namespace LanlaTra.BackgroundJobs
{
	public class TrayAppUpdateMessageFactory : ITrayAppUpdateMessageFactory
	{
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private readonly string _serverPath;

		public TrayAppUpdateMessageFactory(ISensorsEnvironment sensorsEnvironment, IServerPathFactory serverPathFactory)
		{
			_sensorsEnvironment = sensorsEnvironment;
			// Server path is resolved once here and reused by every Create call.
			_serverPath = serverPathFactory.GetServerPath();
		}

		public TrayAppUpdate Create(int requestCount)
		{
			// App name, path and status are read from the environment on each call, so a later
			// status change shows in the next update.
			TrayAppUpdate trayAppUpdate = new TrayAppUpdate
			{
				AppName = _sensorsEnvironment.AppInfo.AppName,
				AppPath = _sensorsEnvironment.AppInfo.PhysicalPath,
				AppStatus = _sensorsEnvironment.AppInfo.Status,
				ServerPath = _serverPath,
				TotalRequests = requestCount
			};
			return trayAppUpdate;
		}
	}
}
