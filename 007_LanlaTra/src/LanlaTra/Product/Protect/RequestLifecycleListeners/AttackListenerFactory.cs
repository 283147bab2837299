/*
 * Picks and builds one attack listener per factory instance: either an AgentLib-backed listener or
 * the standard AttackListener. The constructor only stores its dependencies and wraps
 * InitializeAttackListener in a Lazy, so the choice and the construction happen on the first
 * Create call, and later calls return that same instance. The choice rests on a feature-flag
 * configuration value. When the flag is off, the wrapper factory reports failure, or creating the
 * wrapper or the AgentLib listener throws, the standard listener is built instead.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Product.Protect.AgentLib;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Shared;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Telemetry.Performance;
using LanlaTra.Utilities;
using NLog;
using System;
using System.Threading;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    public class AttackListenerFactory : IAttackListenerFactory
    {
        private readonly IConfiguration _config;
        private readonly ProtectRuleCollection _ruleCollection;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;
        private readonly IExclusionManager _exclusionManager;
        private readonly IHttpUtility _httpUtility;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProbeAnalysisQueue _probeAnalysisQueue;
        private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;
        private readonly IPerformanceTracker _performanceTracker;
        private readonly Lazy<IAttackListener> _attackListener;

        private static readonly ILogger Logger = NLogManager.CreateLogger("AttackListenerFactory");

        public IAttackListener Create()
        {
            return _attackListener.Value;
        }

        public AttackListenerFactory(IConfiguration config, ProtectRuleCollection ruleCollection, IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs, IExclusionManager exclusionManager, IHttpUtility httpUtility, IStackTraceProvider stackTraceProvider, IProbeAnalysisQueue probeAnalysisQueue, IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory, IPerformanceTracker performanceTracker)
        {
            _config = config;
            _ruleCollection = ruleCollection;
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
            _exclusionManager = exclusionManager;
            _httpUtility = httpUtility;
            _stackTraceProvider = stackTraceProvider;
            _probeAnalysisQueue = probeAnalysisQueue;
            _performanceTracker = performanceTracker;
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
            // ExecutionAndPublication lets only one thread run InitializeAttackListener even when
            // several threads call Create at once, so no more than one listener and one AgentLib
            // wrapper are built. If the initializer itself throws, Lazy caches that exception and
            // rethrows it on later accesses.
            _attackListener = new Lazy<IAttackListener>(InitializeAttackListener, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        private IAttackListener InitializeAttackListener()
        {
            // Local helper so that every fallback path builds the standard listener with the same
            // arguments; unlike the AgentLib listener, it takes no wrapper.
            IAttackListener CreateStandardAttackListener()
                => new AttackListener(_ruleCollection, _sampleRecorder, _protectLogs, _exclusionManager, _httpUtility, _stackTraceProvider, _probeAnalysisQueue, _performanceTracker, _config);

            // Check whether AgentLib is enabled by configuration
            var agentLibEnabled = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");
            if (!agentLibEnabled)
            {
                Logger.Debug($"{nameof(Protect)} {nameof(AgentLib)} is not enabled, creating standard AttackListener.");
                return CreateStandardAttackListener();
            }

            // Nothing we can do if we can't create the instance of AgentLibWrapper
            try
            {
                // A false return means no usable wrapper was produced; the out value is ignored in
                // that case and the standard listener is used.
                if (!_protectAgentLibWrapperFactory.TryCreate(out var protectAgentLib))
                {
                    Logger.Warn($"{nameof(Protect)} {nameof(AgentLib)} initialization failed, creating standard AttackListener.");
                    return CreateStandardAttackListener();
                }

                Logger.Debug($"{nameof(Protect)} {nameof(AgentLib)} successfully initialized, creating {nameof(AgentLib)} {nameof(AttackListener)}.");
                // Receives the same dependencies as the standard listener plus the wrapper
                // obtained above.
                return new AgentLib.AgentLibAttackListener(_ruleCollection, _sampleRecorder, _protectLogs, _exclusionManager, _httpUtility, _stackTraceProvider, _probeAnalysisQueue, protectAgentLib, _performanceTracker, _config);
            }
            catch (Exception e)
            {
                // Catches exceptions from TryCreate and from the AgentLib listener constructor
                // alike, so either failure still ends with a standard listener being returned.
                Logger.Error(e, $"Error whilst initializing {nameof(Protect)} {nameof(AgentLib)}, creating standard {nameof(AttackListener)}");
                return CreateStandardAttackListener();
            }
        }
    }
}
