using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using DalteNo;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Utilities;
using LanlaTra.Diagnostics;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Model;
using LanlaTra.Startup.Platform;
using LanlaTra.Utilities;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Startup
{
    public class SensorsInitializer : ISensorsInitializer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SensorsInitializer));
        private readonly IAppAnalysisDecider _appAnalysisDecider;
        private readonly SensorsInitState _sensorsInitState;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly IServerStartReporter _serverStartReporter;
        private readonly IApplicationStartReporter _applicationStartReporter;
        private readonly IPolicyProvider _policyProvider;
        private readonly IComponentInitializer _componentInitializer;
        private readonly IPolicyExporter _policyExporter;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IProcessingServerManager _processingServerManager;
        private readonly IDisableAgentPublisher _disableAgentPublisherPublisher;
        private readonly IProfilerVersionProvider _profilerVersionProvider;
        private readonly IDiagnosticsListener _diagnosticsListener;

        public SensorsInitializer(
            IAppAnalysisDecider appAnalysisDecider,
            SensorsInitState sensorsInitState,
            ISensorsEnvironment sensorsEnvironment,
            IServerStartReporter serverStartReporter,
            IApplicationStartReporter applicationStartReporter,
            IPolicyProvider policyProvider,
            IComponentInitializer componentInitializer,
            IPolicyExporter policyExporter,
            IRuntimeUtil runtimeUtil,
            IProcessingServerManager processingServerManager,
            IDisableAgentPublisher disableAgentPublisherPublisher,
            IProfilerVersionProvider profilerVersionProvider,
            IDiagnosticsListener diagnosticsListener
        )
        {
            _appAnalysisDecider = appAnalysisDecider;
            _sensorsInitState = sensorsInitState;
            _sensorsEnvironment = sensorsEnvironment;
            _serverStartReporter = serverStartReporter;
            _applicationStartReporter = applicationStartReporter;
            _policyProvider = policyProvider;
            _componentInitializer = componentInitializer;
            _policyExporter = policyExporter;
            _runtimeUtil = runtimeUtil;
            _processingServerManager = processingServerManager;
            _disableAgentPublisherPublisher = disableAgentPublisherPublisher;
            _profilerVersionProvider = profilerVersionProvider;
            _diagnosticsListener = diagnosticsListener;
        }

        /// <summary>
        /// Initializes sensors. In particular, ensures the application should be analyzed by TS then sends off the appropriate start 
        /// event(s) then initializes the storage strategies and processing servers.
        /// </summary>
        /// <returns>True when app should be analyzed, false otherwise.</returns>
        public bool Initialize()
        {
            bool shouldAnalyzeApplication = false;

            try
            {
                // Task.Run moves the async chain onto a thread-pool thread, so blocking on Result
                // here cannot deadlock on a captured synchronization context. A failure inside
                // InitializeSensors surfaces as an AggregateException and is handled by the catch
                // below.
                shouldAnalyzeApplication = Task.Run(InitializeSensors).Result;
                _sensorsInitState.ShouldIgnoreApplication = !shouldAnalyzeApplication;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error during sensors initialization.");
                // Any exception during initialization leaves the app ignored and marked as Error,
                // so a partly initialized agent never analyzes requests.
                _sensorsInitState.ShouldIgnoreApplication = true;
                _sensorsEnvironment.AppInfo.Status = ApplicationStatus.Error;
            }

            // The exit hook is registered whatever the outcome of initialization, because the
            // diagnostics listener started below must be shut down in every case.
            if (!_runtimeUtil.NetCore)
            {
                // https://docs.microsoft.com/en-us/dotnet/api/system.appdomain.processexit?view=netframework-4.8
                // ProcessExit only fires in the primary appdomain
                AppDomain.CurrentDomain.DomainUnload += (_, _) =>
                {
                    Cleanup();
                };
            }
            else
            {
                // https://github.com/dotnet/aspnetcore/issues/16304
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    Cleanup();
                };
            }

            // This runs after the exit hook is registered, so Cleanup can always shut the listener
            // down. A failure here is only logged and never changes the returned decision.
            try
            {
                // start diagnostics listener even if app should not be analyzed to allow agent to be disabled later
                _diagnosticsListener.Start();
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to start diagnostic IPC channel.");
            }

            return shouldAnalyzeApplication;
        }

        /// <summary>
        /// Reports server start, reports application start, configures storage, and initializes trigger policy.
        /// </summary>
        /// <returns>True when sending trigger points</returns>
        private async Task<bool> InitializeSensors()
        {
            // The mismatch check only logs and swallows its own exceptions, so it never stops
            // initialization.
            CheckForVersionMismatch();

            // Check for unknown status and apps we don't want to analyze
            ApplicationStatus appAnalysisDecision = _appAnalysisDecider.ShouldApplicationBeAnalyzed();

            // Every status other than ShouldBeAnalyzed ends startup before anything is reported to
            // the central service. That status is copied onto AppInfo so callers can see why.
            if (appAnalysisDecision != ApplicationStatus.ShouldBeAnalyzed)
            {
                Logger.Always($"Application will not be analyzed. Application Status: {appAnalysisDecision}");
                _sensorsEnvironment.AppInfo.Status = appAnalysisDecision;
                return false;
            }

            IRequestServerInfo serverInfo = _sensorsEnvironment.ServerInfo;
            Logger.Always($"Reporting server with name:'{serverInfo.ServerName}', type:'{serverInfo.ServerType}', path:'{serverInfo.ServerPath}'");
            // A null result means the server report failed. The server must be reported first
            // because its feature config is needed later by the component initializer.
            ServerFeatureConfig serverFeatureConfig = await _serverStartReporter.Send();

            if (serverFeatureConfig == null)
            {
                Logger.Error("Application will not be analyzed because server start report failed.");
                _sensorsEnvironment.AppInfo.Status = ApplicationStatus.ServerStartFailed;
                return false;
            }

            SensorsApplicationInfo appInfo = _sensorsEnvironment.AppInfo;
            Logger.Always(
                $"Reporting application with name:'{appInfo.AppName}', group:'{appInfo.Group}', code:'{appInfo.AppCode}', " +
                $"tags:'{appInfo.AppTags}', metadata:'{appInfo.Metadata}', sessionId:'{appInfo.SessionId}', sessionMetadata:'{appInfo.SessionMetadata}'");
            AppCreationSettings appCreationSettings = await _applicationStartReporter.Send();

            // The archived status is checked before the null settings, so an archived app is not
            // logged as a failed report. The application start reporter, not this method, is what
            // sets Archived on AppInfo.
            if (_sensorsEnvironment.AppInfo.Status == ApplicationStatus.Archived)
            {
                Logger.Always($"Application '{_sensorsEnvironment.AppInfo.AppName}' is archived and will not be analyzed.");
                return false;
            }
            else if (appCreationSettings == null)
            {
                // Unlike the other failure paths, this one leaves AppInfo.Status as the reporter
                // set it.
                Logger.Error("Application will not be analyzed because application start report failed.");
                return false;
            }

            // The app is marked connected only once both reports succeed. This holds even if
            // loading the policy fails below.
            _sensorsEnvironment.AppInfo.IsConnected = true;

            AgentPolicy policy = _policyProvider.GetPolicy();
            if (policy == null)
            {
                Logger.Error("Application will not be analyzed because sensors failed to initialize policy.");
                // A missing policy is recorded as Archived, the same status as an archived app.
                _sensorsEnvironment.AppInfo.Status = ApplicationStatus.Archived;
                return false;
            }

            // Components and processing servers must be running before the policy is exported, so
            // that policy updates triggered by the export have something to handle them.
            _componentInitializer.Initialize(serverFeatureConfig, appCreationSettings, policy);
            _processingServerManager.StartProcessing();
            // The disable handler is subscribed only on the success path. Cleanup unsubscribes it
            // either way, and removing a handler that was never added has no effect.
            _disableAgentPublisherPublisher.AgentDisableRequested += StopJobsWhenAgentIsDisabled;

            // publish policy after the services necessary to handle policy updates are running
            _policyExporter.ExportPolicyToProfiler(policy);

            // exported the policy, analyze the application
            return true;
        }

        /// <summary>
        /// If the .NET profiler and sensors have different versions, calls will likely to fail.  The only known reason for a version
        /// mismatch is an update while the application is running.  Best effort is made to detect this at runtime and log an error 
        /// but we can't guarantee that it will work 100% of the time.
        /// </summary>
        private void CheckForVersionMismatch()
        {
            try
            {
                IReadOnlyList<ProfilerVersionInfo> profilers = _profilerVersionProvider.GetAllTelrarioProfilers();

                // only worry about a mismatch when one of the profilers doesn't match this version of sensors
                Version sensorsVersion = Assembly.GetExecutingAssembly().GetName().Version;
                // If there are no profilers at all, Any is false and the check returns quietly.
                bool mismatchedVersionDetected = profilers.Any(x => x.Version != sensorsVersion);
                if (!mismatchedVersionDetected) return;

                // what version of the profiler are we actually running as?
                ProfilerVersionInfo currentProfiler = _profilerVersionProvider.GetCurrentTelrarioProfiler();
                // The current profiler can be null. In that case profilerCurrentVersion is null,
                // it cannot equal sensorsVersion, and it is reported as a mismatch that prints
                // "<null>".
                Version profilerCurrentVersion = currentProfiler?.Version;

                // try and be smart about version mismatch behavior.  it can actually be the case that multiple profilers are loaded 
                // and all show the same version.  this can happen in IIS when a main application pool uses sensors, then a child 
                // application pool also uses sensors with a slightly different configuration.  in this situation, we _should_ be able
                // to share an agent and not incur a mismatch-version-was-detected exception and crash, hence, smart.
                if (profilerCurrentVersion != sensorsVersion)
                {
                    var sb = new StringBuilder(
                        $"Version mismatch, undefined behavior may occur. (Sensors: {sensorsVersion}, Profiler: {profilerCurrentVersion ?? (object)"<null>"})"
                    )
                        .Append($" Detected {profilers.Count} Telrario profilers in this process.");

                    for (int i = 0; i < profilers.Count; i++)
                    {
                        ProfilerVersionInfo profiler = profilers[i];
                        sb.Append($" Profiler {i + 1}:{profiler.ModuleName}, Version:{profiler.Version}.");
                    }

                    // exceptions make it so much easier to visualize this stuff!
                    try
                    {
                        // Throwing and catching at once gives the logged exception a stack trace,
                        // while nothing escapes the method.
                        throw new VersionMismatchException(sb.ToString());
                    }
                    catch (VersionMismatchException e)
                    {
                        Logger.Error(e, "A mismatch between sensor and profiler versions were detected. This is not a supported scenario.");
                    }
                }
                else
                {
                    StringBuilder sb = new StringBuilder(string.Format("Detected {0} Telrario profilers in this process.", profilers.Count));
                    for (int i = 0; i < profilers.Count; i++)
                    {
                        ProfilerVersionInfo profiler = profilers[i];
                        sb.Append(string.Format(" Profiler {0}:{1}, Version:{2}.", i + 1, profiler.ModuleName, profiler.Version));
                    }

                    Logger.Info(sb.ToString());
                }
            }
            catch (Exception e)
            {
                // Errors from the profiler provider are downgraded to a warning, so the version
                // check cannot block startup.
                Logger.Warn(e, "Unable to perform version mismatch check.");
            }
        }

        /// <summary>
        /// Cancels all enqueued jobs for processing servers and asserts
        /// they have stopped processing before returning.
        /// </summary>
        private void StopJobsWhenAgentIsDisabled(object sender, DalteNo.Processing.DisableAgentEventArgs e)
        {
            Logger.Info("Shutting down all processing servers because: " + e.Reason);
            _processingServerManager.Shutdown();
        }

        /// <summary>
        /// This runs from ProcessExit on .NET Core, because DomainUnload does not fire there, and
        /// from DomainUnload on .NET Framework, where ProcessExit fires only in the primary
        /// appdomain. Shutdown may already have happened through the disable event, so the
        /// processing server manager can receive Shutdown twice.
        /// </summary>
        private void Cleanup()
        {
            _processingServerManager.Shutdown();
            _diagnosticsListener.Shutdown();
            _disableAgentPublisherPublisher.AgentDisableRequested -= StopJobsWhenAgentIsDisabled;
        }
    }
}
