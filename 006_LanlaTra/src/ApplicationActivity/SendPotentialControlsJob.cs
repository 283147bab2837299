/*
 * Periodically collects the possible security controls the activity tracker saw in the current
 * period and queues them as one message. Elapsed time builds up across calls until it exceeds the
 * interval, which is one minute by default or a positive configured value. The tracker's period is
 * reset after a successful send and also when reading the controls fails.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.Sensors;

namespace LanlaTra.ApplicationActivity
{
	/// <summary>
	/// A sensor job to report the controls that are running in the current period
	/// </summary>
	public class SendPotentialControlsJob : SimpleSensorBackgroundJob
	{
		private readonly SensorsInitState _sensorsInitState;
		private readonly IApplicationActivityTracker _applicationActivityTracker;
		private readonly MessageQueue _messageQueue;

		private int _elapsedSinceLastMessage;
		private readonly int _activityTimeoutMs;

		public SendPotentialControlsJob(IConfiguration config, SensorsInitState sensorsInitState, IApplicationActivityTracker applicationActivityTracker, MessageQueue messageQueue) : base(SensorBackgroundJobType.SendPossibleSecurityControls)
		{
			_activityTimeoutMs = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
			_sensorsInitState = sensorsInitState;
			_applicationActivityTracker = applicationActivityTracker;
			_messageQueue = messageQueue;
			var timeoutEntry = config.GetIntValue(ConfigKeys.SecretPotentialControlsIntervalMsKey);
			// A zero or negative config value keeps the 60000 ms default.
			if (timeoutEntry > 0)
			{
				_activityTimeoutMs = timeoutEntry;
			}
			DelegateMethod = SendPossibleSecurityControls;
		}

		/// <summary>
		/// The delegate that runs periodically and sends controls if needed.
		/// </summary>
		private void SendPossibleSecurityControls(int elapsedMs)
		{
			_elapsedSinceLastMessage += elapsedMs;

			// The test is strictly greater: with 60000 ms and 20000 ms ticks, the fourth tick
			// (80000) triggers, not the third.
			if (_elapsedSinceLastMessage > _activityTimeoutMs)
			{
				List<PossibleSecurityControlDTM> controls;
				try
				{
					controls = _applicationActivityTracker.PotentialSecurityControlPeriod_GetControls();
				}
				catch (Exception ex)
				{
					// A failed read resets both the period and the timer, so that period's data is
					// dropped and not retried.
					Logging.LogWarning($"Could not get possible security controls data.  Period will be reset.  Error: {ex}");
					_applicationActivityTracker.PotentialSecurityControlPeriod_Reset();
					_elapsedSinceLastMessage = 0;
					return;
				}

				// With no controls, the period stays open and only the timer restarts, so controls
				// found later still count toward this period.
				if (controls.Count > 0)
				{
					var payload = new PossibleSecurityControlsMessageDTO
					{
						AppPath = _sensorsInitState.Application.PhysicalPath,
						ServerPath = _sensorsInitState.Application.ServerPath,
						Controls = controls
					};
					var message = new SensorMessage(ProfilerMessageType.PossibleSecurityControls, payload);
					Logging.LogVerbose(() => "Sending new potential controls message");
					_messageQueue.EnqueueMessage(message);
					_applicationActivityTracker.PotentialSecurityControlPeriod_Reset();
				}

				_elapsedSinceLastMessage = 0;
			}
		}
	}
}
