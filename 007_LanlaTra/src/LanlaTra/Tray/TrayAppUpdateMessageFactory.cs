/*
 * Builds tray update messages from the sensors environment's app info: name, physical path and
 * status. It adds the server path, the current application pool name and the request count passed
 * in by the caller.
 */
using DalteNo.SensorsMessages;
using LanlaTra.Startup.Platform;
using LanlaTra.Startup.Platform.Server;

namespace LanlaTra.Tray
{
    /// <summary>
    /// Factory that can be used to create app/tray updates
    /// </summary>
    public class TrayAppUpdateMessageFactory : ITrayAppUpdateMessageFactory
    {
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IApplicationAppPoolFactory _applicationAppPoolFactory;
        private readonly string _serverPath;

        public TrayAppUpdateMessageFactory(ISensorsEnvironment sensorsEnvironment, IServerPathFactory serverPathFactory,
            IApplicationAppPoolFactory applicationAppPoolFactory)
        {
            _sensorsEnvironment = sensorsEnvironment;
            // The server path is read once at construction and reused for every message.
            _serverPath = serverPathFactory.GetServerPath();
            _applicationAppPoolFactory = applicationAppPoolFactory;
        }

        public TrayAppUpdate Create(int requestCount)
        {
            // The pool name is parsed again from the command line on every call. It is not cached.
            var applicationAppPool = _applicationAppPoolFactory.GetApplicationAppPoolName();

            var message = new TrayAppUpdate
            {
                AppName = _sensorsEnvironment.AppInfo.AppName,
                AppPath = _sensorsEnvironment.AppInfo.PhysicalPath,
                AppStatus = _sensorsEnvironment.AppInfo.Status,
                ServerPath = _serverPath,
                AppPoolName = applicationAppPool,
                TotalRequests = requestCount
            };

            return message;
        }
    }
}
