/*
 * Once the summed elapsed time exceeds the delay, reads the potential security controls gathered
 * for the current period. If there are any, it queues them as one message with the app and server
 * paths and starts a new period. The elapsed total is cleared on every path past the delay.
 */
using Telrario.Ruby.Sensors.SensorInit;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using System;
using System.Collections.Generic;
using LanlaTra.Sensors.Jobs;

namespace LanlaTra.Sensors.ApplicationActivity
{
    public class SendPotentialControlsJob : SimpleSensorBackgroundJob
    {
        private readonly SensorsInitState _jruby;
        private readonly IApplicationActivityTracker _tracker;
        private readonly MessageQueue _messageQueue;
        private int _totalUs = 0;
        private int _delayMillis;

        private void Job(int elapsedSinceJobStartInMillis)
        {
            this._totalUs += elapsedSinceJobStartInMillis;

            // The comparison is <=, so the total must strictly exceed _delayMillis before any work
            // is done.
            if (this._totalUs <= _delayMillis)
            {
                return;
            }

            List<PossibleSecurityControlDTM> potentialControls;

            try
            {
                potentialControls = _tracker.PotentialSecurityControlPeriod_GetControls();
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Could not get possible security controls data.  Period will be reset.  Error: {e}");
                // A failed read discards the period and restarts the wait rather than retrying on
                // the next call.
                _tracker.PotentialSecurityControlPeriod_Reset();
                this._totalUs = 0;
                return;
            }

            // An empty list sends nothing and leaves the period intact, so controls keep
            // accumulating until the next check.
            if (potentialControls.Count > 0)
            {
                var dto = new PossibleSecurityControlsMessageDTO
                {
                    AppPath = this._jruby.Application.PhysicalPath,
                    ServerPath = this._jruby.Application.ServerPath,
                    Controls = potentialControls
                };
                var msg = new SensorMessage(ProfilerMessageType.Sensors_PotentialSecurityControl, dto);
                Logging.LogVerbose(() => $"Sending new potential controls message");
                this._messageQueue.EnqueueMessage(msg);
                _tracker.PotentialSecurityControlPeriod_Reset();
            }

            this._totalUs = 0;
        }
    }
}
