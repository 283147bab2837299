/*
 * Tells the team server about this server's info and supplemental data once, unless the process
 * runs alongside the service. The constructor takes the service check one time. ProcessOnce, run
 * through the one-time job base, reads that result. It either returns early or builds an update
 * request from the sensors environment, awaits the send and logs the response status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using LanlaTra.Platform;
using LanlaTra.Utilities;
using Telrario.TeamServer;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.BackgroundJobs
{
    public class PopulateServerSupplementalDataJob : OneTimeBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PopulateServerSupplementalDataJob));

        public override string Name { get; } = nameof(PopulateServerSupplementalDataJob);

        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITeamServerCommunication _teamServerCommunication;
        private readonly bool _runningWithService;

        public PopulateServerSupplementalDataJob(ISensorsEnvironment sensorsEnvironment, ITeamServerCommunication teamServerCommunication, IRuntimeUtil runtimeUtil)
        {
            _sensorsEnvironment = sensorsEnvironment;
            _teamServerCommunication = teamServerCommunication;

            // The check runs only here, so ProcessOnce does not see a change that happens later in
            // the process.
            _runningWithService = runtimeUtil.IsRunningWithService();
        }

        protected override async Task ProcessOnce(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            //If the service is running, allow it to set / update the supplemental data
            if (_runningWithService)
            {
                Logger.Debug("Detected executing with service, populating supplemental data will be delegated to service.");
                return;
            }

            // ServerInfo and SupplementalData are read from the environment when the job runs, not
            // when it is constructed.
            var serverUpdate = new ServerUpdateRequest(_sensorsEnvironment.ServerInfo, _sensorsEnvironment.SupplementalData);
            var response = await _teamServerCommunication.SendRequest(serverUpdate, cancellationToken).ConfigureAwait(false);
            // The response can be null, so the null-conditional operator makes the log show an
            // empty status instead of throwing.
            Logger.Debug(() => $"Completed updating server with supplemental data (Status: '{response?.Status}').");
        }
    }
}
