/*
 * Assembles a tray status update from the sensors environment, a server path and the app pool name
 * parsed from the command line.
 */
using LanlaTra.Diagnostics;
using DalteNo.SensorsMessages;
using LanlaTra.Startup.Platform;
using LanlaTra.Startup.Platform.Server;

namespace LanlaTra.Tray
{
    public class TrayAppUpdateMessageFactory : ITrayAppUpdateMessageFactory
    {
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IApplicationAppPoolFactory _applicationAppPoolFactory;
        private readonly string _serverPath;

        public TrayAppUpdateMessageFactory(
            ISensorsEnvironment sensorsEnvironment,
            IServerPathFactory serverPathFactory,
            IApplicationAppPoolFactory applicationAppPoolFactory)
        {
            _sensorsEnvironment = sensorsEnvironment;
            // Fetched once at construction and reused for every update.
            _serverPath = serverPathFactory.GetServerPath();
            _applicationAppPoolFactory = applicationAppPoolFactory;
        }

        public TrayAppUpdate Create(int requestCount)
        {
            // Looked up again on every call rather than cached.
            var appPoolName = _applicationAppPoolFactory.GetApplicationAppPoolName();

            // App name, physical path and status are read from AppInfo at each call, so each
            // update carries what the environment reports at that moment.
            return new TrayAppUpdate
            {
                AppName = _sensorsEnvironment.AppInfo.AppName,
                AppPath = _sensorsEnvironment.AppInfo.PhysicalPath,
                AppStatus = _sensorsEnvironment.AppInfo.Status,
                ServerPath = _serverPath,
                AppPoolName = appPoolName,
                TotalRequests = requestCount
            };
        }
    }
}
