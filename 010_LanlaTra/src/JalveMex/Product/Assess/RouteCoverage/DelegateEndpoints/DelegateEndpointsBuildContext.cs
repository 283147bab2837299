/*
 * Relays a "delegate endpoints built" signal to subscribers once for each initialized application
 * build context. SignalDelegateEndpointsBuilt walks the contexts that the global build context
 * reports, skips those not yet initialized, and raises DelegateEndpointsBuilt with each remaining
 * context wrapped in DelegateEndpointsContextEventArgs. A subscriber that throws is logged as a
 * warning instead of reaching the caller.
 */
using System;
using System.Diagnostics;
using DalteNo.Logs;
using JalveMex.Framework;
using NLog;

namespace JalveMex.Product.Assess.RouteCoverage.DelegateEndpoints
{
    /// <summary>
    /// Carries the application build context that the event concerns, so a subscriber can tell
    /// which application the signal is for.
    /// </summary>
    public class DelegateEndpointsContextEventArgs : EventArgs
    {
        public IApplicationBuildContext BuildContext { get; }

        public DelegateEndpointsContextEventArgs(IApplicationBuildContext buildContext)
        {
            BuildContext = buildContext;
        }
    }

    public class DelegateEndpointsBuildContext : IDelegateEndpointsBuildContext
    {
        #region Fields

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DelegateEndpointsBuildContext));

        private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;

        #endregion Fields

        #region Events

        public event EventHandler<DelegateEndpointsContextEventArgs> DelegateEndpointsBuilt;

        #endregion Events

        #region Constructors

        public DelegateEndpointsBuildContext(IGlobalApplicationBuildContext globalApplicationBuildContext)
        {
            _globalApplicationBuildContext = globalApplicationBuildContext;
        }

        #endregion Constructors

        #region Methods

        public void SignalDelegateEndpointsBuilt()
        {
            foreach (IApplicationBuildContext buildContext in _globalApplicationBuildContext.GetBuildContexts())
            {
                // Skipping here means subscribers only receive contexts whose IsInitialized is
                // true.
                if (!buildContext.IsInitialized)
                {
                    continue;
                }

                ExecuteDelegateEndpointsBuiltHandlers(buildContext);
            }
        }

        private void ExecuteDelegateEndpointsBuiltHandlers(IApplicationBuildContext buildContext)
        {
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                Logger.Debug("Executing delegate endpoints built request tasks.");

                // Handlers run synchronously on the caller's thread. If one throws, the catch logs
                // it and the handlers after it do not run for this context, but later contexts are
                // still signalled.
                DelegateEndpointsBuilt?.Invoke(this, new DelegateEndpointsContextEventArgs(buildContext));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to execute delegate endpoints built tasks, a subscriber faulted.");
            }

            Logger.Debug(() => $"Delegate endpoints built subscribers executed in {timer.ElapsedMilliseconds}ms.");
        }

        #endregion Methods
    }
}
