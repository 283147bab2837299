/*
 * Chooses the sensor background jobs from configuration flags and runtime state, hands them to the
 * job container, then starts the processing server. It also registers a handler that shuts that
 * server down on process exit under .NET Core, or on app domain unload otherwise. Each chosen job
 * type is looked up by JobType in the injected job array. Types with no match are logged as
 * warnings and skipped, not treated as errors. Each call to Start registers one more shutdown
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Logs.Interfaces;
using DalteNo.Processing;
using DalteNo.Sensors.Profiler;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DalteNo.Wrappers.Impl;
using LanlaTra.BackgroundJobs;
using LanlaTra.Sensors.Factories;
using LanlaTra.Sensors.Managers;
using LanlaTra.Utilities;
using Telrario.Utilities;
using Prolog.Utils.Utilities;

namespace LanlaTra.Startup
{
	public class BackgroundJobStarter : IBackgroundJobStarter
    {
		private readonly IConfiguration _config;
		private readonly IProcessingServerManager _processingServerManager;
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly ISensorBackgroundJobContainer _backgroundJobContainer;
		private readonly ISensorBackgroundJob[] _backgroundJobs;

		public BackgroundJobStarter(
			IConfiguration config,
			IProcessingServerManager processingServerManager,
			IRuntimeUtil runtimeUtil,
			ISensorBackgroundJobContainer backgroundJobContainer,
			ISensorBackgroundJob[] backgroundJobs)
		{
			this._config = config;
			this._processingServerManager = processingServerManager;
			this._runtimeUtil = runtimeUtil;
			this._backgroundJobContainer = backgroundJobContainer;
			this._backgroundJobs = backgroundJobs;
		}

		public void Start()
		{
			#region Create background jobs

			var jobTypes = new List<SensorBackgroundJobType>();

			// Any one of the assess, protect or inventory flags enables the five shared jobs.
			if (this._config.GetBoolValue("assess.enable") ||
				this._config.GetBoolValue("protect.enable") ||
				this._config.GetBoolValue("inventory.enable"))
			{
				jobTypes.AddRange(new[]
				{
					SensorBackgroundJobType.GetLibrariesFromProfiler,
					SensorBackgroundJobType.CleanupSampling,
					SensorBackgroundJobType.SendBackgroundFindingsJob,
					SensorBackgroundJobType.SendApplicationInventory,
					SensorBackgroundJobType.SendServerActivity
				});
			}

			// For example, with only assess.enable true the list holds six types. A service-hosted
			// run and library usage reporting can each add one more, for up to eight.
			if (this._config.GetBoolValue("assess.enable"))
			{
				jobTypes.Add(SensorBackgroundJobType.SendPossibleSecurityControls);
			}

			if (this._runtimeUtil.IsRunningWithService())
			{
				jobTypes.Add(SensorBackgroundJobType.SendRemoteStatus);
			}

			if (this._config.GetBoolValue("agent.dotnet.library_usage.reporting.enable"))
			{
				jobTypes.Add(SensorBackgroundJobType.SendLibraryUsageReport);
			}

			var jobsToStart = new List<ISensorBackgroundJob>();
			foreach (var jobType in jobTypes)
			{
				// SingleOrDefault returns null when no injected job has this type. It throws
				// InvalidOperationException if two or more injected jobs share the same JobType.
				ISensorBackgroundJob job = this._backgroundJobs.SingleOrDefault(b => b.JobType == jobType);
				if (job == null)
				{
					Logging.LogWarning($"Could not resolve background job {jobType}");
				}
				else
				{
					jobsToStart.Add(job);
				}
			}

			// The container receives the filtered list, which may be empty when no flag is set and
			// no service is detected.
			this._backgroundJobContainer.SetJobs(jobsToStart);

			#endregion Create background jobs

			this._processingServerManager.StartProcessing();

			// .NET Core takes the ProcessExit event; the other branch takes DomainUnload, so
			// shutdown follows unload of the hosting app domain.
			if (this._runtimeUtil.NetCore)
			{
				AppDomain.CurrentDomain.ProcessExit += (sender, eventArgs) =>
				{
					this._processingServerManager.Shutdown();
				};
			}
			else
			{
				AppDomain.CurrentDomain.DomainUnload += (sender, eventArgs) =>
				{
					this._processingServerManager.Shutdown();
				};
			}
		}
	}
}
