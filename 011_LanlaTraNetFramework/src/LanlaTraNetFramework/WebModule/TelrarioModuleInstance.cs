/*
 * Bundles the services the response module reads through its Instance property: sensor state,
 * agent context, configuration, protect manager, activity tracker, and factories for the CSRF
 * helper and the response analysis handler.
 */
using System;
using DalteNo.CommonConfig;
using LanlaTra;
using LanlaTra.Protect;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors;
using LanlaTra.Sensors.ApplicationActivity;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.WebModule
{
    public class TelrarioModuleInstance
    {
        private readonly Func<CsrfHelper> _csrfHelperFactory;
        private readonly Func<ResponseAnalysisHandler> _responseAnalysisHandlerFactory;
        private SensorsInitState _sensorState;
        private IAgentContext _context;
        private IConfig _config;

        public SensorsInitState SensorState
        {
            get => _sensorState;
            set => _sensorState = value;
        }

        public IAgentContext Context  
        {
            get => _context;
            set => _context = value;
        }
        
        public IConfig Config
        {
            get => _config;
            set => _config = value;
        }

        /// <summary>
        /// Unlike SensorState, Context and Config, these two have no setter and stay fixed at
        /// construction.
        /// </summary>
        public IProtectManager ProtectManager { get; }

        public IApplicationActivityTracker ActivityTracker { get; }

        public TelrarioModuleInstance(SensorsInitState sensorState,
            IAgentContext context,
            IConfig config,
            Func<CsrfHelper> csrfHelperFactory,
            IProtectManager protectManager,
            Func<ResponseAnalysisHandler> responseAnalysisHandlerFactory,
            IApplicationActivityTracker applicationActivityTracker)
        {
            _csrfHelperFactory = csrfHelperFactory;
            _responseAnalysisHandlerFactory = responseAnalysisHandlerFactory;
            SensorState = sensorState;
            Context = context;
            Config = config;
            ProtectManager = protectManager;
            ActivityTracker = applicationActivityTracker;
        }

        /// <summary>
        /// Each call runs the supplied delegate, so whether a fresh object comes back depends on
        /// it; the response module calls the handler factory on every BeginRequest and the CSRF one
        /// once while hooking events.
        /// </summary>
        public CsrfHelper CreateCsrfHelper() => 
            _csrfHelperFactory();

        public ResponseAnalysisHandler CreateResponseAnalysisHandler() => 
            _responseAnalysisHandlerFactory();
    }
}
