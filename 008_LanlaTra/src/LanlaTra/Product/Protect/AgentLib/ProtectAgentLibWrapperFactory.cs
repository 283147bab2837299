/*
 * Hands out the injected agent library only when a configuration flag enables it and its
 * initialization succeeds. The first TryCreate call runs that check through a thread-safe Lazy,
 * and later calls reuse the cached result, so a disabled flag, unsuccessful Init or caught
 * AgentLibException leaves TryCreate returning false for this instance's lifetime.
 */
using System;
using System.Threading;
using Telrario.AgentLib;
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Product.Protect.AgentLib
{
    public class ProtectAgentLibWrapperFactory : IProtectAgentLibWrapperFactory
    {
        private readonly IConfiguration _config;
        private readonly IProtectAgentLib _protectAgentLib;
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectAgentLibWrapperFactory");
        private readonly Lazy<IProtectAgentLib> _protectAgentLibFactory;

        public ProtectAgentLibWrapperFactory(IConfiguration config, IProtectAgentLib protectAgentLib)
        {
            _config = config;
            // ExecutionAndPublication lets only one thread run InitialiseAgentLib, even when
            // TryCreate is called concurrently.
            _protectAgentLibFactory = new Lazy<IProtectAgentLib>(InitialiseAgentLib, LazyThreadSafetyMode.ExecutionAndPublication);
            _protectAgentLib = protectAgentLib;
        }

        public bool TryCreate(out IProtectAgentLib protectAgentLib)
        {
            var agentLib = _protectAgentLibFactory.Value;
            if (agentLib != null)
            {
                protectAgentLib = agentLib;
                return true;
            }

            protectAgentLib = null;
            return false;
        }

        private IProtectAgentLib InitialiseAgentLib()
        {
            try
            {
                // The flag is read once, on first access, so later configuration changes have no
                // effect.
                var captureAgentLibEvents = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");

                if (!captureAgentLibEvents)
                {
                    return null;
                }

                _protectAgentLib.Init();

                // Init can return without setting Initialized, which is treated the same as a
                // disabled flag.
                return _protectAgentLib.Initialized ? _protectAgentLib : null;
            }
            catch (Telrario.AgentLib.AgentLibException ex)
            {
                Logger.Warn(ex, "Error initializing the AgentLib Wrapper");
            }

            // Reached only after a caught AgentLibException, so failures yield null rather than
            // propagating.
            return null;
        }
    }
}
