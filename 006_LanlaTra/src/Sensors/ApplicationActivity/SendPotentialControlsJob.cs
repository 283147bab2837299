/*
 * A background job that, after one minute of accumulated elapsed time (or a configured positive
 * interval), takes the possible security controls gathered by the ApplicationActivityTracker
 * singleton and enqueues them in one message. An empty read sends nothing and leaves the tracker's
 * period untouched. A failed read resets the period so that the controls of that period are
 * dropped.
 */
using System;
using System.Collections.Generic;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Client;
using LanlaTra.Sensors;

namespace LanlaTra.Sensors.ApplicationActivity
{
    public class SendPotentialControlsJob : SensorBackgroundJob
    {
        private readonly SensorsInitState _sensorsInitState;
        private int _elapsedSinceLastmessage;
        private int _activityTimeoutMs;
        
        public SendPotentialControlsJob(IConfig config, SensorsInitState sensorsInitState) : base(SensorBackgroundJobType.SendPossibleSecurityControls)
        {
            // Defaults to 60000 ms. Zero or negative configured values keep this default.
            _activityTimeoutMs = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            _sensorsInitState = sensorsInitState;
            var pollingInterval = config.GetIntValue("agent.dotnet.secret.potential_controls_interval_ms");
            if (pollingInterval > 0)
            {
                _activityTimeoutMs = pollingInterval;
            }
            DelegateMethod = SendPossibleSecurityControls;
        }

        /// <summary>
        /// RUNS ON A BACKGROUND THREAD
        /// Periodically grabs data from the ApplicationActivityTracker and sends it as a message.
        /// </summary>
        /// <param name="elapsedMs">How long has passed since this job last ran (in ms)</param>
        private void SendPossibleSecurityControls(int elapsedMs)
        {
            _elapsedSinceLastmessage += elapsedMs;
            // The comparison is strict, so a counter exactly equal to the interval waits one more
            // tick.
            if (_elapsedSinceLastmessage > _activityTimeoutMs)
            {
                List<PossibleSecurityControlDTM> controls;

                try
                {
                    controls = ApplicationActivityTracker.Instance.PotentialSecurityControlPeriod_GetControls();
                } 
                catch (Exception e)
                {
                    Logging.LogWarning($"Could not get possible security controls data.  Period will be reset.  Error: {e}");
                    ApplicationActivityTracker.Instance.PotentialSecurityControlPeriod_Reset();
                    // The timer restarts after a failure, so the next attempt waits a full
                    // interval.
                    _elapsedSinceLastmessage = 0;
                    return;
                }

                // With no controls, the tracker's period is not reset, but the timer still
                // restarts below.
                if (controls.Count > 0)
                {
                    var message = new SensorMessage(ProfilerMessageType.SendPotentialSecurityControls, new PossibleSecurityControlsMessageDTO
                    {
                        AppPath = _sensorsInitState.Application.PhysicalPath,
                        ServerPath = _sensorsInitState.Application.ServerPath,
                        Controls = controls
                    });

                    Logging.LogVerbose("Sending new potential controls message");
                    MessageQueue.EnqueueMessage(message);
                    // The period is reset only after its controls have been queued.
                    ApplicationActivityTracker.Instance.PotentialSecurityControlPeriod_Reset();
                }
                _elapsedSinceLastmessage = 0;
            }
        }
    }
}
