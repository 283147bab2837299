/*
 * Pushes a single app status update to the tray on demand, building the message from a request
 * count and handing it to the tray client.
 */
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

        public TrayUpdater(
            IRuntimeUtil runtimeUtil, 
            ITrayAppUpdateMessageFactory trayAppUpdateMessageFactory,
            ITrayMessageClient trayMessageClient)
        {
            // Read once here, so a change in service mode after construction is not seen by
            // SendUpdate.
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

            // Nothing is compared with earlier updates here; every call made while running with
            // the service sends a message.
            var update = _trayAppUpdateMessageFactory.Create(requestCount);
            _trayMessageClient.SendAppUpdate(update);
        }
    }
}
