/*
 * Builds TrayAppUpdate messages from the current application info, a server path and a request
 * count supplied by the caller.
 */
using DalteNo.SensorsMessages;
using LanlaTra.Platform;
using LanlaTra.Platform.Server;

namespace LanlaTra.BackgroundJobs
{
    /// <summary>
    /// Generates TrayAppUpdate messages
    /// </summary>
    public class TrayAppUpdateMessageFactory : ITrayAppUpdateMessageFactory
    {
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly string _serverPath;

        public TrayAppUpdateMessageFactory(ISensorsEnvironment sensorsEnvironment, IServerPathFactory serverPathFactory)
        {
            _sensorsEnvironment = sensorsEnvironment;
            // The server path is fetched once here and reused in every message, while app name,
            // path and status are read from the environment on each Create, so a status change
            // shows up in the next message.
            _serverPath = serverPathFactory.GetServerPath();
        }

        /// <summary>
        /// Creates a new TrayAppUpdate message
        /// </summary>
        /// <param name="requestCount">Number of requests received</param>
        public TrayAppUpdate Create(int requestCount)
        {
            var update = new TrayAppUpdate
            {
                AppName = _sensorsEnvironment.AppInfo.AppName,
                AppPath = _sensorsEnvironment.AppInfo.PhysicalPath,
                AppStatus = _sensorsEnvironment.AppInfo.Status,
                ServerPath = _serverPath,
                TotalRequests = requestCount
            };

            return update;
        }
    }
}
