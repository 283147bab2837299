/*
 * Holds the context a local client runs with: a server description, supplemental server data and
 * application info, each set once in the constructor and readable through properties with private
 * setters. The constructor stores the configuration, environment and sensors init state. It then
 * builds the application info by wrapping the given AppInfo, with the configuration and
 * environment, in a LocalClientApplicationInfo. Disposal only marks the instance as disposed.
 */
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using DalteNo.Utilities;
using LanlaTra.Sensors;

namespace Telrario.LocalClient
{
    public class LocalClientEnvironment
        : System.IDisposable
    {
        private IRequestServerInfo _serverInfo;
        public IRequestServerInfo ServerInfo
        {
            get
            {
                return _serverInfo;
            }
            private set
            {
                _serverInfo = value;
            }
        }

        private IRequestApplicationInfo _appInfo;
        public IRequestApplicationInfo AppInfo
        {
            get
            {
                return _appInfo;
            }
            private set
            {
                _appInfo = value;
            }
        }

        private ServerSupplementalData _supplementalData;
        public ServerSupplementalData SupplementalData
        {
            get
            {
                return _supplementalData;
            }
            private set
            {
                _supplementalData = value;
            }
        }

        private bool _disposed = false;

        private readonly IConfiguration _config;

        private readonly IEnvironment _environment;

        private readonly SensorsInitState _sensorsInitState;

        public LocalClientEnvironment(IRequestServerInfo serverInfo, ServerSupplementalData supplementalData, IConfiguration config, AppInfo appInfo, IEnvironment environment, SensorsInitState sensorsInitState)
        {
            _config = config;
            _environment = environment;
            _sensorsInitState = sensorsInitState;

            ServerInfo = serverInfo;
            SupplementalData = supplementalData;
            // Reads the _config and _environment fields assigned above, so those assignments must
            // stay before this line; the fourth argument is passed as null.
            AppInfo = new LocalClientApplicationInfo(_config, _environment, appInfo, null);
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Once _disposed is set, later calls return early, so this body runs at most once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }
    }
}
