using System;
using System.Collections.Concurrent;
using System.Linq;
using DalteNo.Configurations;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using NLog;
using DalteNo.Logs;

namespace JalveMex.Assess
{
    /// <summary>
    /// Currently has session config rule detection.
    /// </summary>
    public class SessionConfigRulesNetCore : IBackgroundFindingProducer, IDisposable
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("SessionConfigRulesNetCore");

        /// <summary>
        /// Maximum allowed time that a session id is stored in memory.
        /// </summary>
        private static readonly TimeSpan SessionTimeoutThreshold = TimeSpan.FromMinutes(30);

        /// <summary>
        /// The global application build context for detecting when an application was built.
        /// </summary>
        private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;

        /// <summary>
        /// A Telrario configuration that has disabled rules settings.
        /// </summary>
        private readonly IConfiguration _config;
        
        /// <summary>
        /// Holds a backlog of application build contexts' for analysis until this instance has been initialized.
        /// </summary>
        private readonly ConcurrentQueue<IApplicationBuildContext> _processingBacklog;
        
        /// <summary>
        /// The method to delegate to when a finding is detected.
        /// </summary>
        private Action<FindingSensors> _reportFindingCallback;

        /// <summary>
        /// A toggle to control whether this instance can process application build contexts.
        /// </summary>
        private bool _canProcess;
        
        /// <summary>
        /// A toggle to control whether to detect for session id timeout.
        /// </summary>
        private bool _isSessionTimeoutEnabled;

        /// <summary>
        /// A lock object for thread safe initialization.
        /// </summary>
        private readonly object _initLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionConfigRulesNetCore"/> class.
        /// </summary>
        /// <param name="globalApplicationBuildContext">The global application build context for detecting when an application was built.</param>
        /// <param name="config">A Telrario configuration that has disabled rules settings.</param>
        public SessionConfigRulesNetCore(IGlobalApplicationBuildContext globalApplicationBuildContext, IConfiguration config)
        {
            // The subscription is made before the backlog exists, so an event raised during
            // construction would reach a null queue; keep the backlog creation ahead of this line
            // if the order changes.
            _globalApplicationBuildContext = globalApplicationBuildContext;
            _globalApplicationBuildContext.FirstApplicationRequest += OnApplicationFirstRequest;
            _config = config;
            _config.ConfigChanged += OnConfigChanged;
            _processingBacklog = new ConcurrentQueue<IApplicationBuildContext>();
            // Reads disabled rules once here so the flag is correct even if the configuration
            // never changes afterwards.
            SetRulesEnabled();
        }

        /// <summary>
        /// Completes the initialization of this instance.
        /// </summary>
        /// <param name="reportFindingCallback">The method to delegate to when a finding is detected.</param>
        public void Init(Action<FindingSensors> reportFindingCallback)
        {
            // Taking the same lock as the deferral check guarantees a context is either queued
            // before this flag flips or processed after it, never lost in between.
            lock (_initLock)
            {
                _reportFindingCallback = reportFindingCallback;
                _canProcess = true;
            }

            // Contexts queued before initialization are drained here on the calling thread; with
            // the flag already set, each one is processed and none is queued again.
            while (_processingBacklog.TryDequeue(out var buildContext))
            {
                OnApplicationFirstRequest(buildContext);
            }
        }

        /// <summary>
        /// A callback method.
        /// Calls <see cref="OnApplicationFirstRequest"/> to process.
        /// </summary>
        private void OnApplicationFirstRequest(object _, ApplicationContextEventArgs args)
        {
            OnApplicationFirstRequest(args.BuildContext);
        }

        /// <summary>
        /// Detects configuration rules in an application.
        /// When the session timeout rule is detected, reports a finding using <see cref="_reportFindingCallback"/>.
        /// </summary>
        private void OnApplicationFirstRequest(IApplicationBuildContext buildContext)
        {
            Logger.Debug(() => "A new application was built, will process for session config rules");

            // The unlocked read is a fast path; the flag only ever goes from false to true, so a
            // stale false just falls through to the locked re-check.
            if (_canProcess == false)
            {
                lock (_initLock)
                {
                    // Defers processing until it has been initialized
                    if (_canProcess == false)
                    {
                        Logger.Debug(() => "Has not been initialized, deferring processing.");
                        _processingBacklog.Enqueue(buildContext);
                        return;
                    }
                }
            }

            // The flag can be flipped at any time by a configuration change, so the rule is
            // checked per context rather than once.
            if (_isSessionTimeoutEnabled == false)
            {
                return;
            }

            // More than one entry means the options type cannot be trusted, and zero means session
            // is not configured; both skip analysis.
            var sessionOptions = buildContext.GetSessionOptions().ToList();

            // Only analyze singleton objects for configuration rules, due to duck-typed implementation the type is not guaranteed
            if (sessionOptions.Count != 1)
            {
                return;
            }

            var options = sessionOptions.Single().Value;

            // Analysis for session code timeout idle time
            if (options.IdleTimeout <= SessionTimeoutThreshold)
            {
                return;
            }

            var finding = new FindingSensors
            {
                RuleId = "session-timeout"
            };

            // Only reached after Init, so the callback has been assigned by then.
            _reportFindingCallback(finding);
        }
        
        /// <summary>
        /// A callback method invoked when a Telrario configuration has changed.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Other configuration changes are ignored, so only edits to the disabled-rule list
            // re-evaluate the flag.
            if (e.ChangedValueKeys.Contains("assess.disabled_rules"))
            {
                SetRulesEnabled();
            }
        }

        /// <summary>
        /// Sets the rules that have been enabled.
        /// </summary>
        private void SetRulesEnabled()
        {
            var ruleDisableList = _config.GetStringArrayValue("assess.disabled_rules");
            // A missing list means nothing is disabled, so the rule stays enabled.
            _isSessionTimeoutEnabled = ruleDisableList == null || !ruleDisableList.Contains("session-timeout");
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _globalApplicationBuildContext.FirstApplicationRequest -= OnApplicationFirstRequest;
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
