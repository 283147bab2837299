using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using JalveMex.Framework;
using JalveMex.Product.Assess.RouteCoverage.DelegateEndpoints;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalveMex.Product.Assess.RouteCoverage.Discoverers
{
    /// <summary>
    /// Processing server that should run on a background thread and discovers routes for applications
    /// that are has started.
    /// </summary>
    public class RoutesDiscoveryProcessingServer : IProcessingServer, IDisposable
    {
        #region Fields

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RoutesDiscoveryProcessingServer));

        private readonly object _backlogLock;
        private readonly AsyncAutoResetEvent _resetEvent;
        private readonly Queue<IApplicationBuildContext> _applicationBacklog;
        private readonly List<IRoutesDiscoverer> _discoverers;
        private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;
        private readonly IDelegateEndpointsBuildContext _delegateEndpointsBuildContext;
        private readonly bool _routeCoverageEnabled;

        #endregion Fields

        #region Properties

        public string Name => nameof(RoutesDiscoveryProcessingServer);

        #endregion Properties

        #region Methods

        /// <summary>
        /// The processing loop we will run on the thread.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <param name="processingServerContext"></param>
        /// <returns></returns>
        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            // Signal if we need to enabled or disable.
            if (!_routeCoverageEnabled)
            {
                // With route coverage off, the server asks to be shut down instead of idling on
                // the reset event.
                processingServerContext.ShutdownProcessingServer();
                return;
            }

            // The loop checks for cancellation only between passes; a cancelled wait inside
            // GetBacklog ends the loop by throwing rather than by this condition.
            while (!cancellationToken.IsCancellationRequested)
            {
                await ProcessOnce(cancellationToken);
            }
        }

        /// <summary>
        /// Execute all <see cref="IRoutesDiscoverer"/> against the discovered applications.
        /// </summary>
        public async Task ProcessOnce(CancellationToken cancellationToken)
        {
            // Wait for a build context of an application to be pushed.
            foreach (IApplicationBuildContext buildContext in await GetBacklog(cancellationToken))
            {
                // Each queued context runs through every discoverer in list order before the next
                // context is taken.
                Logger.Trace(() => $"A new application is ready to be processed, invoking {_discoverers.Count} discoverers.");

                foreach (IRoutesDiscoverer discoverer in _discoverers)
                {
                    try
                    {
                        // Discoverers for one application run one after another, never in
                        // parallel, because each call is awaited.
                        await discoverer.ProcessApplication(buildContext, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // One faulting discoverer is logged and skipped so the remaining
                        // discoverers still see this application.
                        Logger.Warn(ex, "Failed to discover routes, moving on.");
                    }
                }

                Logger.Trace("The application has completed discovery.");
            }
        }

        private void OnFirstApplicationRequest(object sender, ApplicationContextEventArgs args)
        {
            QueueToBacklog(args.BuildContext);
        }

        private void OnDelegateEndpointsBuilt(object sender, DelegateEndpointsContextEventArgs args)
        {
            QueueToBacklog(args.BuildContext);
        }

        /// <summary>
        /// Both event handlers call this, possibly from other threads, so the queue is touched only
        /// under the backlog lock.
        /// </summary>
        private void QueueToBacklog(IApplicationBuildContext context)
        {
            lock (_backlogLock)
            {
                _applicationBacklog.Enqueue(context);
            }

            // Wakeup the processing loop, the application is ready to be processed.
            Logger.Trace("A new application is ready, signaling resume.");

            // Setting the event after the enqueue means a woken loop always finds at least this
            // context. Several sets before one wait may collapse into a single wake, and the full
            // drain below covers that.
            _resetEvent.Set();
        }

        /// <summary>
        /// Sleep until we're signaled to resume, by an application starting.
        /// 
        /// This will drain the list of applications ready to process up to
        /// this point in time.
        /// </summary>
        private async Task<IReadOnlyList<IApplicationBuildContext>> GetBacklog(CancellationToken cancellationToken)
        {
            // Wait until we're told to gain execution.
            Logger.Trace("Sleeping route discovery until an application is ready.");

            // A cancelled token ends this wait with an exception that propagates out of
            // ProcessOnce and Process.
            await _resetEvent.WaitAsync(cancellationToken);

            Logger.Trace("A signal was received, waking up.");

            // The whole queue is drained under the lock so that contexts queued while the event
            // was already set are not left waiting for another signal. If nothing is queued, an
            // empty list is returned and the pass does nothing.
            lock (_backlogLock)
            {
                // This will drain all applications that have been requested.
                List<IApplicationBuildContext> applications = new List<IApplicationBuildContext>();
                while (_applicationBacklog.TryDequeue(out IApplicationBuildContext buildContext))
                {
                    applications.Add(buildContext);
                }

                return applications;
            }
        }

        /// <summary>
        /// Unregister event subscribers
        /// </summary>
        public void Dispose()
        {
            // Unsubscribing the same handler instances stops further queueing after disposal.
            // Contexts already queued stay in the backlog.
            _globalApplicationBuildContext.ApplicationStarted -= OnFirstApplicationRequest;
            _delegateEndpointsBuildContext.DelegateEndpointsBuilt -= OnDelegateEndpointsBuilt;
        }

        #endregion Methods
    }
}
