/*
 * Periodically sends an application update carrying library records from the activity tracker's
 * assembly data. Calls add up elapsed time and only check once at least 30 seconds have built up.
 * A message goes out when an assembly was found after the last update, or when any assembly has
 * been found and more than 30 minutes have passed since the last update. After sending, the job
 * marks the update as sent on the tracker.
 */
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using System;

namespace LanlaTra.ApplicationActivity
{
	/// <summary>
	/// A sensor job to periodically report the status of libraries used by the application
	/// </summary>
	public class SendApplicationUpdateJob : SimpleSensorBackgroundJob
	{
		private int _elapsedSinceLastMessage;
		private readonly int _appUpdateTimeoutMs = (int)(TimeSpan.FromSeconds(30).TotalMilliseconds);
		private readonly TimeSpan _maxIntervalBetweenAppUpdates = TimeSpan.FromMinutes(30);
		
		private readonly IApplicationActivityTracker _activityTracker;
		private readonly RouteDiscoveryManager _routeDiscoveryManager;
		private readonly SensorsInitState _sensorsInitState;
		private readonly MessageQueue _messageQueue;

		public SendApplicationUpdateJob(
			IApplicationActivityTracker activityTracker, 
			RouteDiscoveryManager routeDiscoveryManager, 
			SensorsInitState sensorsInitState,
			MessageQueue messageQueue
		) : base(SensorBackgroundJobType.SendApplicationUpdate)
		{
			_activityTracker = activityTracker;
			_routeDiscoveryManager = routeDiscoveryManager;
			_sensorsInitState = sensorsInitState;
			_messageQueue = messageQueue;

			DelegateMethod = SendApplicationUpdateWithLibraries;
		}

		/// <summary>
		///
		///  The delegate that runs periodically and sends libraries (and route discovery results) if needed. 
		///
		/// </summary>
		private void SendApplicationUpdateWithLibraries(int elapsedMs)
		{
			_elapsedSinceLastMessage += elapsedMs;

			// Below 30000 ms of built-up time nothing is checked; with 5000 ms ticks, the sixth
			// tick reaches the check.
			if (_elapsedSinceLastMessage < _appUpdateTimeoutMs)
			{
				return;
			}

			var timeOfLastAppUpdateSent = _activityTracker.Assemblies.TimeLastAppUpdateSent;
			var elapsedSinceLastAppUpdate = DateTime.Now - timeOfLastAppUpdateSent;
			
			var lastFoundAssemblyTime = _activityTracker.Assemblies.LastFoundAssemblyTime;

			// DateTime.MinValue means no assembly has been found yet, so neither condition can
			// fire before the first assembly.
			var newAssembly =
				lastFoundAssemblyTime > DateTime.MinValue &&
				lastFoundAssemblyTime > timeOfLastAppUpdateSent;

			// If no new assembly has appeared, a check 31 minutes after the last update still
			// resends the library list.
			var maxInterval =
				lastFoundAssemblyTime > DateTime.MinValue &&
				elapsedSinceLastAppUpdate > _maxIntervalBetweenAppUpdates;


			if (newAssembly || maxInterval)
			{
				Logging.LogDebug(() => $"AppUpdate - newAssembly: {newAssembly}, maxInterval: {maxInterval}");

				var payload = new ApplicationUpdateDTO
				{
					AppPath = _sensorsInitState.Application.PhysicalPath,
					ServerPath = _sensorsInitState.Application.ServerPath,
					AppUpdate = GetAppUpdateDTM()
				};

				var message = new SensorMessage(ProfilerMessageType.ApplicationUpdate, payload);

				Logging.LogDebug(() => $"Enqueuing AppUpdate message for server: {payload.ServerPath}, app: {payload.AppPath}. Libraries[{payload.AppUpdate?.Libraries?.Count ?? 0}]");

				_messageQueue.EnqueueMessage(message);

				_activityTracker.Assemblies.MarkAppUpdateSent();
			}

			// The counter resets after every check, whether or not a message was sent, so the next
			// check is another 30 seconds away.
			_elapsedSinceLastMessage = 0;
		}

		private ApplicationUpdateDTM GetAppUpdateDTM()
		{
			var appUpdateDTM = new ApplicationUpdateDTM();

			var libList = _activityTracker.Assemblies.GetAppUpdateRecords();

			appUpdateDTM.Libraries = libList;

			// The timestamp is the later of the last route discovery and the last assembly found,
			// converted to epoch time.
			var lastActTime = _routeDiscoveryManager.LastDiscoveredRouteTime > _activityTracker.Assemblies.LastFoundAssemblyTime
				? _routeDiscoveryManager.LastDiscoveredRouteTime
				: _activityTracker.Assemblies.LastFoundAssemblyTime;

			appUpdateDTM.Timestamp = DateTimeUtil.ConvertToEpochTime(lastActTime);

			return appUpdateDTM;
		}
	}
}
