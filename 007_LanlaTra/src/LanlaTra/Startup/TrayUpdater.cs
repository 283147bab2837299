/*
 * Sends one tray update for a given request count through the factory and the tray message client,
 * but only when the runtime reports that it runs with a service.
 */
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Tray;
using LanlaTra.Utilities;

namespace LanlaTra.Startup
{
    public class TrayUpdater : ITrayUpdater
    {
        private readonly bool _isRunningWithService;
        private readonly ITrayAppUpdateMessageFactory _trayAppUpdateMessageFactory;
        private readonly ITrayMessageClient _trayMessageClient;

        public TrayUpdater(IRuntimeUtil runtimeUtil, ITrayAppUpdateMessageFactory trayAppUpdateMessageFactory,
            ITrayMessageClient trayMessageClient)
        {
            // The service check runs once, at construction. Later calls reuse that answer.
            _isRunningWithService = runtimeUtil.IsRunningWithService();
            _trayAppUpdateMessageFactory = trayAppUpdateMessageFactory;
            _trayMessageClient = trayMessageClient;
        }

        public void SendUpdate(int requestCount)
        {
            // Without a service no message is built and nothing is sent.
            if (!_isRunningWithService)
            {
                return;
            }

            var message = _trayAppUpdateMessageFactory.Create(requestCount);
            _trayMessageClient.SendAppUpdate(message);
        }
    }
}
