/*
 * Chooses which background jobs to run from configuration flags and the runtime, hands them to the
 * job container, starts the processing server and registers a shutdown hook. Start builds an
 * ordered list of job types and resolves each one against the injected job instances by JobType. A
 * type with no match is logged as a warning instead of failing startup. On .NET Core the
 * processing server manager's Shutdown runs when the process exits; otherwise it runs when the
 * AppDomain unloads.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using LanlaTra.BackgroundJobs;
using LanlaTra.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Startup
{
    /// <summary>
    /// Scans the configuration, launches background jobs, and starts processing server.
    /// </summary>
    public class BackgroundJobStarter : IBackgroundJobStarter
    {
        private readonly IConfiguration _config;
        private readonly IProcessingServerManager _processingServerManager;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly ISensorBackgroundJobContainer _backgroundJobContainer;
        private readonly ISensorBackgroundJob[] _backgroundJobs;

        public BackgroundJobStarter(IConfiguration config, IProcessingServerManager processingServerManager,
            IRuntimeUtil runtimeUtil, ISensorBackgroundJobContainer backgroundJobContainer,  ISensorBackgroundJob[] backgroundJobs)
        {
            _config = config;
            _processingServerManager = processingServerManager;
            _runtimeUtil = runtimeUtil;
            _backgroundJobContainer = backgroundJobContainer;
            _backgroundJobs = backgroundJobs;
        }

        public void Start()
        {
            var jobTypes = new List<SensorBackgroundJobType>();
            // The five shared jobs are added when any one of assess, protect or inventory is
            // enabled. For example, with only protect.enable true all five are added, but
            // SendPossibleSecurityControls is not, because it needs assess.
            if (_config.GetBoolValue("assess.enable")
                || _config.GetBoolValue("protect.enable")
                || _config.GetBoolValue("inventory.enable"))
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
            if (_config.GetBoolValue("assess.enable"))
            {
                jobTypes.Add(SensorBackgroundJobType.SendPossibleSecurityControls);
            }
            if (_runtimeUtil.IsRunningWithService())
            {
                jobTypes.Add(SensorBackgroundJobType.SendRemoteStatus);
            }
            if (_config.GetBoolValue("agent.dotnet.library_usage.reporting.enable"))
            {
                jobTypes.Add(SensorBackgroundJobType.SendLibraryUsageReport);
            }

            var jobs = new List<ISensorBackgroundJob>();
            foreach (var jobType in jobTypes)
            {
                // SingleOrDefault throws if two injected jobs report the same JobType, so each
                // type must map to at most one job; a type with no job is only logged.
                var job = _backgroundJobs.SingleOrDefault(b => b.JobType == jobType);
                if (job != null)
                {
                    jobs.Add(job);
                }
                else
                {
                    Logging.LogWarning($"Could not resolve background job {jobType}");
                }
            }
            // The container receives its jobs before the processing server is started.
            _backgroundJobContainer.SetJobs(jobs);

            // Start processing server
            _processingServerManager.StartProcessing();

            if (_runtimeUtil.NetCore)
            {
                AppDomain.CurrentDomain.ProcessExit += ProcessShutdown;
            }
            else
            {
                AppDomain.CurrentDomain.DomainUnload += DomainShutdown;
            }
        }

        private void ProcessShutdown(object sender, EventArgs eventArgs)
        {
            _processingServerManager.Shutdown();
        }

        private void DomainShutdown(object sender, EventArgs eventArgs)
        {
            _processingServerManager.Shutdown();
        }
    }
}
