/*
 * Periodically reports the tracker's total request count. It checks once the built-up elapsed time
 * exceeds five seconds or a positive configured interval, and queues a message only when the count
 * has grown since the last one sent.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.Sensors;

namespace LanlaTra.ApplicationActivity
{
	/// <summary>
	/// A sensor job to periodically report remote status data
	/// </summary>
	public class SendRemoteStatusJob : SimpleSensorBackgroundJob
	{
		private readonly SensorsInitState _sensorsInitState;
		private readonly IApplicationActivityTracker _applicationActivityTracker;
		private readonly MessageQueue _messageQueue;
		private int _elapsedSinceLastMessage;
		private readonly int _activityTimeoutMs;
		private int _lastTotalRequestCount;

		public SendRemoteStatusJob(IConfiguration config, SensorsInitState sensorsInitState, IApplicationActivityTracker applicationActivityTracker, MessageQueue messageQueue) : base(SensorBackgroundJobType.SendRemoteStatus)
		{
			_activityTimeoutMs = (int)TimeSpan.FromSeconds(5).TotalMilliseconds;
			_sensorsInitState = sensorsInitState;
			_applicationActivityTracker = applicationActivityTracker;
			_messageQueue = messageQueue;
			var timeoutEntry = config.GetIntValue(ConfigKeys.SecretRemoteStatusIntervalMsKey);
			if (timeoutEntry > 0)
			{
				_activityTimeoutMs = timeoutEntry;
			}

			DelegateMethod = SendRemoteStatus;
		}

		/// <summary>
		/// The delegate that runs periodically and sends remote status if needed.
		/// </summary>
		private void SendRemoteStatus(int elapsedMs)
		{
			_elapsedSinceLastMessage += elapsedMs;

			if (_elapsedSinceLastMessage > _activityTimeoutMs)
			{
				var totalRequests = _applicationActivityTracker.StatisticsForRemoteStatuses.RequestCount;
				// Sends the running total, not the increase: after reporting 10, a count of 15
				// sends 15. If the count falls, nothing is sent until it passes the last reported
				// value.
				if (totalRequests > _lastTotalRequestCount)
				{
					Logging.LogVerbose(() => $"Sending RemoteStatus message with {totalRequests} requests");

					var payload = new RemoteStatusDTO
					{
						AppPath = _sensorsInitState.Application.PhysicalPath,
						ServerPath = _sensorsInitState.Application.ServerPath,
						TotalRequests = totalRequests
					};
					var message = new SensorMessage(ProfilerMessageType.RemoteStatus, payload);
					_messageQueue.EnqueueMessage(message);
					// Updated only after a send, so a check with no growth leaves the comparison
					// baseline unchanged.
					_lastTotalRequestCount = totalRequests;
				}

				// The timer restarts after every check, whether or not a message was sent.
				_elapsedSinceLastMessage = 0;
			}
		}
	}
}
