/*
 * Hands out the injected agent library only when a configuration flag enables it and its
 * initialisation succeeds, deciding this once per factory instance. A thread-safe Lazy runs the
 * initialisation on the first TryCreate call, and later calls reuse that cached result, including
 * a null one.
 */
using System;
using Telrario.AgentLib;
using DalteNo.Configurations;
using DalteNo.Logs;
using IConfiguration = DalteNo.Configurations.IConfiguration;

namespace LanlaTra.Product.Protect.AgentLib
{
    public class ProtectAgentLibWrapperFactory : IProtectAgentLibWrapperFactory
    {
        private readonly IConfiguration _config;
        private readonly IProtectAgentLib _protectAgentLib;
        private readonly Lazy<IProtectAgentLib> _protectAgentLibFactory;
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ProtectAgentLibWrapperFactory));

        public ProtectAgentLibWrapperFactory(IConfiguration config, IProtectAgentLib protectAgentLib)
        {
            _config = config;
            _protectAgentLib = protectAgentLib;
            // ExecutionAndPublication makes concurrent first calls share a single initialisation
            // run.
            _protectAgentLibFactory =
                new Lazy<IProtectAgentLib>(InitialiseAgentLib, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// Returns false when the flag is off, Init leaves the library uninitialised, or Init
        /// throws AgentLibException; that outcome is never retried.
        /// </summary>
        public bool TryCreate(out IProtectAgentLib protectAgentLib)
        {
            var agentLib = _protectAgentLibFactory.Value;
            if (agentLib != null)
            {
                protectAgentLib = _protectAgentLibFactory.Value;
                return true;
            }

            protectAgentLib = null;
            return false;
        }

        private IProtectAgentLib InitialiseAgentLib()
        {
            try
            {
                if (_config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib"))
                {
                    _protectAgentLib.Init();
                    // Init can return without setting Initialized, which counts as unavailable.
                    return _protectAgentLib.Initialized ? _protectAgentLib : null;
                }
            }
            catch (AgentLibException ex)
            {
                // Only AgentLibException is caught here; other exceptions propagate to the caller.
                Logger.Warn(ex, "Error initializing the AgentLib Wrapper");
            }

            return null;
        }
    }
}
