/*
 * Starts the agent's sensors for the current application. Initialize runs the async startup chain
 * on a pool thread and blocks for its result, which sets whether the application is ignored. It
 * then hooks cleanup to process exit on .NET Core or to domain unload otherwise, and starts the
 * diagnostics listener. The chain checks profiler versions, asks whether to analyze, reports the
 * server and then the application, and fetches the policy. Only after all of these succeed does it
 * initialize components, export the policy and start processing. A later disable request or
 * cleanup shuts the processing servers down.
 */
using NLog;
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Processing;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Diagnostics;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Model;
using LanlaTra.Startup.Platform;

namespace LanlaTra.Startup
{
    public class SensorsInitializer : ISensorsInitializer
    {
        private readonly IAppAnalysisDecider _appAnalysisDecider;
        /// <summary>
        /// Shared with other components; ShouldIgnoreApplication is written here as the inverse of
        /// the startup result, or true on an exception.
        /// </summary>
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

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SensorsInitializer));

        public SensorsInitializer(IAppAnalysisDecider appAnalysisDecider, SensorsInitState sensorsInitState, ISensorsEnvironment sensorsEnvironment, 
            IServerStartReporter serverStartReporter, IApplicationStartReporter applicationStartReporter, IPolicyProvider policyProvider, 
            IComponentInitializer componentInitializer, IPolicyExporter policyExporter, IRuntimeUtil runtimeUtil, IProcessingServerManager processingServerManager, 
            IDisableAgentPublisher disableAgentPublisherPublisher, IProfilerVersionProvider profilerVersionProvider, IDiagnosticsListener diagnosticsListener)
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

        public bool Initialize()
        {
            // Starts false so that a thrown exception still makes Initialize return false.
            var result = false;
            try
            {
                // Task.Run lets InitializeSensors continue on pool threads while the caller blocks
                // on Result. A fault arrives wrapped in an AggregateException and is handled by
                // the catch below.
                result = Task.Run(InitializeSensors).Result;
                _sensorsInitState.ShouldIgnoreApplication = !result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error during sensors initialization.");
                _sensorsInitState.ShouldIgnoreApplication = true;
                // Error overrides any status the startup chain had set before it threw.
                _sensorsEnvironment.AppInfo.Status = ApplicationStatus.Error;
            }

            // Cleanup is registered on every outcome, including when initialization returned false
            // or threw.
            if (_runtimeUtil.NetCore)
            {
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Cleanup();
            }
            else
            {
                AppDomain.CurrentDomain.DomainUnload += (_, _) => Cleanup();
            }

            // The listener is started even when the application is not analyzed. A failure here is
            // only logged as a warning and leaves the result unchanged.
            try
            {
                _diagnosticsListener.Start();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to start diagnostic IPC channel.");
            }

            return result;
        }

        private async Task<bool> InitializeSensors()
        {
            // The check only logs and catches its own exceptions, so it never stops startup.
            CheckForVersionMismatch();

            // Any status other than ShouldBeAnalyzed is stored on AppInfo and ends startup before
            // anything is reported.
            var appStatus = _appAnalysisDecider.ShouldApplicationBeAnalyzed();
            if (appStatus != ApplicationStatus.ShouldBeAnalyzed)
            {
                Logger.Always($"Application will not be analyzed. Application Status: {appStatus}");
                _sensorsEnvironment.AppInfo.Status = appStatus;
                return false;
            }

            var serverInfo = _sensorsEnvironment.ServerInfo;
            Logger.Always($"Reporting server with name:'{serverInfo.ServerName}', type:'{serverInfo.ServerType}', path:'{serverInfo.ServerPath}'");
            // A null result means the server report failed; the application report is then never
            // sent.
            var serverSettings = await _serverStartReporter.Send();
            if (serverSettings == null)
            {
                Logger.Error("Application will not be analyzed because server start report failed.");
                _sensorsEnvironment.AppInfo.Status = ApplicationStatus.ServerStartFailed;
                return false;
            }

            var appInfo = _sensorsEnvironment.AppInfo;
            Logger.Always($@"Reporting application with name:'{appInfo.AppName}', group:'{appInfo.Group}', code:'{appInfo.AppCode}', tags:'{appInfo.AppTags}', metadata:'{appInfo.Metadata}', sessionId:'{appInfo.SessionId}', sessionMetadata:'{appInfo.SessionMetadata}'");
            var applicationSettings = await _applicationStartReporter.Send();
            // Status is read after Send, so an Archived status set while reporting wins over a
            // null settings result.
            if (_sensorsEnvironment.AppInfo.Status == ApplicationStatus.Archived)
            {
                Logger.Always($"Application '{_sensorsEnvironment.AppInfo.AppName}' is archived and will not be analyzed.");
                return false;
            }

            if (applicationSettings == null)
            {
                Logger.Error("Application will not be analyzed because application start report failed.");
                // Unlike the other early exits, this path leaves AppInfo.Status as it is.
                return false;
            }

            // Set once both reports succeed, so it stays true even if fetching the policy fails
            // next.
            _sensorsEnvironment.AppInfo.IsConnected = true;

            var agentPolicy = _policyProvider.GetPolicy();
            if (agentPolicy == null)
            {
                Logger.Error("Application will not be analyzed because sensors failed to initialize policy.");
                // A missing policy is recorded as Archived, the same status an archived
                // application gets.
                _sensorsEnvironment.AppInfo.Status = ApplicationStatus.Archived;
                return false;
            }

            // The steps run in this order: components get both settings and the policy before the
            // policy goes to the profiler and processing starts. The disable handler is attached
            // last, so it exists only once processing is running.
            _componentInitializer.Initialize(serverSettings, applicationSettings, agentPolicy);
            _policyExporter.ExportPolicyToProfiler(agentPolicy);
            _processingServerManager.StartProcessing();
            _disableAgentPublisherPublisher.AgentDisableRequested += StopJobsWhenAgentIsDisabled;

            return true;
        }

        /// <summary>
        /// Logs when the sensors assembly version differs from loaded profilers. An error is logged
        /// if the current profiler differs, otherwise info listing all profilers.
        /// </summary>
        private void CheckForVersionMismatch()
        {
            try
            {
                var sensorsVersion = Assembly.GetExecutingAssembly().GetName().Version;
                var profilers = _profilerVersionProvider.GetAllTelrarioProfilers();
                // With no profilers, Any is false and nothing is logged.
                var versionMismatch = profilers.Any(x => x.Version != sensorsVersion);

                if (versionMismatch)
                {
                    var currentProfiler = _profilerVersionProvider.GetCurrentTelrarioProfiler();
                    var profilerVersion = currentProfiler?.Version;

                    // A null current profiler gives a null version, which counts as a mismatch.
                    // Example: sensors 2.1, profilers 2.1 and 2.0, current 2.1 leads to the info
                    // branch listing both profilers.
                    if (profilerVersion != sensorsVersion)
                    {
                        var mismatchMessage = new StringBuilder($"Version mismatch, undefined behavior may occur. (Sensors: {sensorsVersion}, Profiler: {profilerVersion?.ToString() ?? "<null>"})")
                            .Append($" Detected {profilers.Count} Telrario profilers in this process.");

                        for (var i = 0; i < profilers.Count; i++)
                        {
                            var file = profilers[i];
                            // Profilers are numbered from 1 in the message.
                            mismatchMessage.Append($" Profiler {i + 1}:{file.ModuleName}, Version:{file.Version}.");
                        }

                        try
                        {
                            // Throwing and catching at once gives the logged exception a stack
                            // trace. It never leaves this method.
                            throw new VersionMismatchException(mismatchMessage.ToString());
                        }
                        catch (VersionMismatchException mismatchException)
                        {
                            Logger.Error(mismatchException, "A mismatch between sensor and profiler versions were detected. This is not a supported scenario.");
                        }
                    }
                    else
                    {
                        var validProfilersMessage = new StringBuilder($"Detected {profilers.Count} Telrario profilers in this process.");

                        for (var i = 0; i < profilers.Count; i++)
                        {
                            var file = profilers[i];
                            validProfilersMessage.Append($" Profiler {i + 1}:{file.ModuleName}, Version:{file.Version}.");
                        }

                        Logger.Info(validProfilersMessage.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading versions is only a warning; startup continues.
                Logger.Warn(ex, "Unable to perform version mismatch check.");
            }
        }

        /// <summary>
        /// Raised by the disable publisher; only processing is stopped, and the diagnostics
        /// listener keeps running.
        /// </summary>
        private void StopJobsWhenAgentIsDisabled(object sender, DisableAgentEventArgs e)
        {
            Logger.Info("Shutting down all processing servers because: " + e.Reason);

            // Cleanup calls Shutdown again at exit or unload, so the two calls can both happen.
            _processingServerManager.Shutdown();
        }

        /// <summary>
        /// Runs from the process exit or domain unload handler. It stops processing, then
        /// diagnostics, then detaches the disable handler from the publisher.
        /// </summary>
        private void Cleanup()
        {
            _processingServerManager.Shutdown();
            _diagnosticsListener.Shutdown();
            _disableAgentPublisherPublisher.AgentDisableRequested -= StopJobsWhenAgentIsDisabled;
        }
    }

    /// <summary>
    /// Exception type with the usual constructors: empty, message, message with inner exception,
    /// and serialization.
    /// </summary>
    public class SensorStartException : Exception
    {
        public SensorStartException() { }
        public SensorStartException(string message) : base(message) { }
        public SensorStartException(string message, Exception innerException) : base(message, innerException) { }
		/// <summary>
		/// Protected constructor used when an instance is rebuilt from serialized data.
		/// </summary>
		protected SensorStartException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
