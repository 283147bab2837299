/*
 * Checks each newly built application's session middleware options and reports a "session-timeout"
 * finding through a callback when the idle timeout is longer than thirty minutes. Applications
 * announced by the ApplicationStarted event before Init supplies the callback are queued, then
 * replayed by Init. A lock guards the switch of the ready flag, so each queued context is either
 * drained by Init or processed directly. A separate enabled flag is computed from
 * "assess.disabled_rules" at construction and again whenever that key changes. Dispose detaches
 * both event handlers.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model.Trace;
using LanlaTra.Assess;
using LanlaTra.Product.Assess;
using JalveMex.Framework;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace JalveMex.Product.Assess
{
    /// <summary>
    /// Reports a finding when an application's session idle timeout exceeds the allowed threshold
    /// </summary>
    public class SessionConfigRulesNetCore : IBackgroundFindingProducer, IDisposable
    {
        /// <summary>
        /// Guards _reportFindingCallback and _canProcess together, so a handler cannot enqueue a
        /// context after Init has already drained the backlog.
        /// </summary>
        private readonly object _initLock = new object();
        private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;
        private readonly IConfiguration _config;
        /// <summary>
        /// Holds build contexts that arrived before Init; Init empties it once the callback is set.
        /// </summary>
        private readonly ConcurrentQueue<IApplicationBuildContext> _processingBacklog;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SessionConfigRulesNetCore));
        /// <summary>
        /// The comparison below is strictly greater, so a timeout of exactly 30 minutes is not
        /// reported.
        /// </summary>
        private static readonly TimeSpan SessionTimeoutThreshold = TimeSpan.FromMinutes(30);

        private Action<FindingSensors> _reportFindingCallback;

        // flags
        private bool _canProcess = false;
        private bool _isSessionTimeoutEnabled;

        /// <summary>
        /// Subscribes to both events and computes the initial enabled state, so the configured
        /// disabled list applies from the start.
        /// </summary>
        public SessionConfigRulesNetCore(IGlobalApplicationBuildContext globalApplicationBuildContext, IConfiguration config)
        {
            _globalApplicationBuildContext = globalApplicationBuildContext;
            _globalApplicationBuildContext.ApplicationStarted += OnApplicationFirstRequest;

            _config = config;
            _config.ConfigChanged += OnConfigChanged;

            _processingBacklog = new ConcurrentQueue<IApplicationBuildContext>();

            SetRulesEnabled();
        }

        /// <summary>
        /// The callback and ready flag are set under the lock, then queued contexts are replayed
        /// outside it through the same processing method, which now sees _canProcess true and
        /// processes them directly.
        /// </summary>
        public void Init(Action<FindingSensors> reportFindingCallback)
        {
            lock (_initLock)
            {
                _reportFindingCallback = reportFindingCallback;

                _canProcess = true;
            }

            while (_processingBacklog.TryDequeue(out var storedAppBuildContext))
            {
                OnApplicationFirstRequest(storedAppBuildContext);
            }
        }

        /// <summary>
        /// Grabs the options provided to SessionMiddleware for this http app
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnApplicationFirstRequest(object sender, ApplicationContextEventArgs args)
        {
            OnApplicationFirstRequest(args.BuildContext);
        }

        private void OnApplicationFirstRequest(IApplicationBuildContext buildContext)
        {
            // Double-checked wait: the outer test skips the lock once ready, and the inner re-test
            // under the lock decides between queuing and falling through to processing.
            Logger.Debug(() => "A new application was built, will process for session config rules");

            // we must defer the processing, because this monitor may not have been initialized yet
            while (!_canProcess)
            {
                lock (_initLock)
                {
                    if (!_canProcess)
                    {
                        Logger.Debug(() => "Has not been initialized, deferring processing.");
                        _processingBacklog.Enqueue(buildContext);
                        return;
                    }
                }
            }

            if (_isSessionTimeoutEnabled)
            {
                // Materialised so the options can be counted.
                var sessionOptions = buildContext.GetSessionOptions().ToList();

                // Only a single registered session options instance is checked; zero or several
                // produce no finding.
                if (sessionOptions.Count == 1)
                {
                    var sessionOption = sessionOptions.Single();

                    var sessionIdleTimeout = sessionOption.Value.IdleTimeout;

                    // For example, an idle timeout of 45 minutes is reported, while 20 minutes is
                    // not.
                    if (sessionIdleTimeout > SessionTimeoutThreshold)
                    {
                        var finding = new FindingSensors("session-timeout");
                        _reportFindingCallback(finding);
                    }
                }
            }
        }

        /// <summary>
        /// Handler for the global configration
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // The enabled flag is recomputed only when the disabled-rules key itself changed.
            if (e.ChangedValueKeys.Contains("assess.disabled_rules"))
            {
                SetRulesEnabled();
            }
        }

        private void SetRulesEnabled()
        {
            string[] disabledRules = _config.GetStringArrayValue("assess.disabled_rules");

            // A null array means nothing is disabled; ["session-timeout"] turns the rule off.
            _isSessionTimeoutEnabled = disabledRules == null || !disabledRules.Contains("session-timeout"); 
        }


        public void Dispose()
        {
            _globalApplicationBuildContext.ApplicationStarted -= OnApplicationFirstRequest;
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
