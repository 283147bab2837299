/*
 * Builds the single attack listener that the request pipeline uses, choosing between the
 * AgentLib-backed listener and the standard one. The constructor only stores its dependencies and
 * sets up a thread-safe lazy initializer; the choice is deferred until the first call to Create.
 * If the AgentLib feature flag is off, the wrapper cannot be created, or creating it throws, it
 * falls back to the standard listener. Every later call to Create returns that same instance.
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
    /// <summary>
    /// Used to create the <see cref="IAttackListener" />.
    /// </summary>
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

        /// <summary>
        /// Holds the one listener instance for this factory, so the AgentLib choice and its
        /// initialization run at most once.
        /// </summary>
        private readonly Lazy<IAttackListener> _attackListener;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AttackListenerFactory));

        /// <inheritdoc />
        public IAttackListener Create()
        {
            // Reading Value triggers InitializeAttackListener on the first call only; concurrent
            // first callers block until it finishes and then all receive the same object.
            return _attackListener.Value;
        }

        /// <summary>
        /// Creates a new <see cref="AttackListenerFactory" />
        /// </summary>
        /// <param name="config"><see cref="IConfiguration"/></param>
        /// <param name="ruleCollection"><see cref="ProtectRuleCollection"/></param>
        /// <param name="sampleRecorder"><see cref="IProtectSampleRecorder"/></param>
        /// <param name="protectLogs"><see cref="IProtectLogsManager"/></param>
        /// <param name="exclusionManager"><see cref="IExclusionManager"/></param>
        /// <param name="httpUtility"><see cref="IHttpUtility"/></param>
        /// <param name="stackTraceProvider"><see cref="IStackTraceProvider"/></param>
        /// <param name="probeAnalysisQueue"><see cref="IProbeAnalysisQueue"/></param>
        /// <param name="protectAgentLibWrapperFactory"><see cref="IProtectAgentLibWrapperFactory"/></param>
        /// <param name="performanceTracker"><see cref="IPerformanceTracker"/></param>
        public AttackListenerFactory(IConfiguration config, ProtectRuleCollection ruleCollection,
            IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs, IExclusionManager exclusionManager,
            IHttpUtility httpUtility, IStackTraceProvider stackTraceProvider, IProbeAnalysisQueue probeAnalysisQueue,
            IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory, IPerformanceTracker performanceTracker)
        {
            _config = config;
            _ruleCollection = ruleCollection;
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
            _exclusionManager = exclusionManager;
            _httpUtility = httpUtility;
            _stackTraceProvider = stackTraceProvider;
            _probeAnalysisQueue = probeAnalysisQueue;
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
            _performanceTracker = performanceTracker;
            // ExecutionAndPublication ensures only one thread runs InitializeAttackListener, so
            // the AgentLib wrapper is not created twice under concurrent first requests.
            _attackListener = new Lazy<IAttackListener>(InitializeAttackListener, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// Picks the listener type from the AgentLib feature flag and the outcome of creating the
        /// wrapper. Every failure path ends in the standard listener, so callers always get a
        /// usable listener.
        /// </summary>
        private IAttackListener InitializeAttackListener()
        {
            // Local helper shared by the three fallback paths, so each one builds the standard
            // listener with the same arguments.
            IAttackListener CreateStandardAttackListener()
            {
                return new AttackListener(_ruleCollection, _sampleRecorder, _protectLogs, _exclusionManager, _httpUtility,
                    _stackTraceProvider, _probeAnalysisQueue, _performanceTracker, _config);
            }

            // With the flag off, the wrapper factory is never called.
            if (!_config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib"))
            {
                Logger.Debug("Protect AgentLib is not enabled, creating standard AttackListener.");
                return CreateStandardAttackListener();
            }

            try
            {
                // A false result means the wrapper could not be built; it is handled like the
                // exception path below, just logged at a lower level.
                if (_protectAgentLibWrapperFactory.TryCreate(out var protectAgentLib))
                {
                    Logger.Debug("Protect AgentLib successfully initialized, creating AgentLib AttackListener.");
                    return new AgentLib.AgentLibAttackListener(
                        _ruleCollection, _sampleRecorder, _protectLogs, _exclusionManager, _httpUtility,
                        _stackTraceProvider, _probeAnalysisQueue, protectAgentLib, _performanceTracker, _config);
                }
                else
                {
                    Logger.Warn("Protect AgentLib initialization failed, creating standard AttackListener.");
                    return CreateStandardAttackListener();
                }
            }
            catch (Exception e)
            {
                // Any exception from creating the wrapper or the AgentLib listener is logged and
                // swallowed, so a failed AgentLib setup does not stop protection from starting.
                Logger.Error(e, "Error whilst initializing Protect AgentLib, creating standard AttackListener");
                return CreateStandardAttackListener();
            }
        }
    }
}
